/*
 * Example: runs the library's jobs against one bucket.
 * Usage: dotnet run --project example -- [connection-string] <bucket>
 * Without a connection-string argument it is read from TORROZO_S3_CONNECTION.
 */
using TorroZo.Providers;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;

// With no arguments there is no bucket name to work on, so the program prints usage and exits with
// code 1 before building any client.
if(args.Length == 0)
{
    Console.Error.WriteLine("Usage: Example [connection-string] <bucket>");
    return 1;
}

// With two or more arguments the first is the connection string; with exactly one, that lone
// argument is the bucket and the connection string comes from TORROZO_S3_CONNECTION, which may be
// null if unset.
var connectionString = args.Length > 1 ? args[0] : Environment.GetEnvironmentVariable("TORROZO_S3_CONNECTION");
// The bucket is always the last argument, so any arguments between the first and the last are
// ignored.
var bucket = args[^1];

var policy = new S3BucketEncryptionPolicy(new RestConfig { ConnectionString = connectionString });
Console.WriteLine($"Client built for bucket '{bucket}'.");

// The Object Lock job runs first. Run catches only TorroZoException, so a failure here is printed
// and the encryption job still runs.
await Run("Ensure Object Lock (Governance, 1 day)", () => policy.EnsureObjectLockEnabledAsync(bucket, ObjectLockMode.Governance, 1));
await Run("Ensure SSE-S3 encryption", () => policy.EnsureBucketEncryptionAsync(bucket, new BucketEncryptionConfig { Algorithm = BucketEncryptionAlgorithm.SSE_S3 }));

// This call is not wrapped in Run, so a TorroZoException thrown here ends the program instead of
// being printed.
var status = await policy.GetBucketEncryptionStatusAsync(bucket);
Console.WriteLine($"Encryption status: {status.Status}, algorithm {status.SseAlgorithm ?? "none"}; {status.Evidence}");
return 0;

static async Task Run(string job, Func<Task> action)
{
    try
    {
        await action();
        Console.WriteLine($"{job}: done and verified.");
    }
    catch(TorroZoException ex)
    {
        Console.WriteLine($"{job}: failed [{ex.ErrorCode}] {ex.Message}");
    }
}
