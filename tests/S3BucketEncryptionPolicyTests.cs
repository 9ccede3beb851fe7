/*
 * Runs the jobs against the moto S3 server whose address TORROZO_S3_ENDPOINT gives
 * (e.g. http://127.0.0.1:5000); Moq stands in only for replies moto cannot produce.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Moq;
using System.Net;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using Xunit;
using ObjectLockMode = TorroZo.Restme.Abstractions.ObjectLockMode;

namespace TorroZo.Providers.Tests;

/// <summary>
/// Every test that touches the server makes its own bucket under a fresh name, so tests share the
/// moto server but not any bucket state.
/// </summary>
public class S3BucketEncryptionPolicyTests
{
    /// <summary>
    /// The field is static and built once. If TORROZO_S3_ENDPOINT is unset, the throw in its
    /// initializer fails the tests instead of letting them reach some other endpoint.
    /// </summary>
    private static readonly RestConfig Config = new()
    {
        ConnectionString = $"ServiceUrl={Environment.GetEnvironmentVariable("TORROZO_S3_ENDPOINT")
            ?? throw new InvalidOperationException("Set TORROZO_S3_ENDPOINT to a running moto_server.")};" +
            "ForcePathStyle=true;UseHttp=true;AccessKeyId=test;SecretAccessKey=test"
    };

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own policy over the
    /// shared Config.
    /// </summary>
    private readonly S3BucketEncryptionPolicy _policy = new(Config);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so names are 34 lowercase characters,
    /// for example "b-" followed by 32 hex digits.
    /// </summary>
    private static string NewBucketName() => "b-" + Guid.NewGuid().ToString("N");

    private static async Task<string> CreatePlainBucketAsync()
    {
        var bucket = NewBucketName();
        // The bucket is made through a raw client, not through the policy, so it has neither a
        // default-encryption rule nor Object Lock.
        await S3BucketEncryptionPolicy.CreateAmazonClient(Config).PutBucketAsync(bucket);
        return bucket;
    }

    [Fact]
    public void CreateAmazonClient_DirectPropertiesOverrideConnectionString_AndMalformedStringIsIgnored()
    {
        // Region and ForcePathStyle here come from the connection string alone.
        var parsed = S3BucketEncryptionPolicy.CreateAmazonClient(new RestConfig { ConnectionString = "Region=eu-west-1;ForcePathStyle=true" });
        Assert.Equal(RegionEndpoint.EUWest1, parsed.Config.RegionEndpoint);
        Assert.True(((AmazonS3Config)parsed.Config).ForcePathStyle);

        // The Region property wins over the Region key in the connection string.
        var overridden = S3BucketEncryptionPolicy.CreateAmazonClient(new RestConfig { ConnectionString = "Region=eu-west-1", Region = "us-west-2" });
        Assert.Equal(RegionEndpoint.USWest2, overridden.Config.RegionEndpoint);

        // The Endpoint property wins over ServiceUrl in the connection string.
        var endpoint = S3BucketEncryptionPolicy.CreateAmazonClient(new RestConfig { ConnectionString = "ServiceUrl=http://127.0.0.1:1/", Endpoint = "http://127.0.0.1:2/" });
        Assert.Equal("http://127.0.0.1:2/", endpoint.Config.ServiceURL);

        // "maybe" is not a boolean, so the whole string is expected to be dropped. That includes
        // the valid Region=eu-west-1 pair, which is why the region falls back to us-east-1.
        var malformed = S3BucketEncryptionPolicy.CreateAmazonClient(new RestConfig { ConnectionString = "Region=eu-west-1;ForcePathStyle=maybe" });
        Assert.Equal(RegionEndpoint.USEast1, malformed.Config.RegionEndpoint);
        Assert.False(((AmazonS3Config)malformed.Config).ForcePathStyle);
        // Called directly, the parser does throw for an entry that has no '='.
        Assert.Throws<ArgumentException>(() => S3ConnectionStringParser.ParseConnectionString(new RestConfig { ConnectionString = "no-equals-sign" }));
    }

    [Fact]
    public async Task GetBucketEncryptionStatus_ReportsPolicyMissingForPlainBucket()
    {
        // A bucket that exists but has no rule must read as PolicyMissing, not Unavailable.
        var status = await _policy.GetBucketEncryptionStatusAsync(await CreatePlainBucketAsync());
        Assert.Equal(BucketEncryptionStatus.PolicyMissing, status.Status);
        Assert.False(status.IsEncryptionVerified);
    }

    [Fact]
    public async Task EnsureBucketEncryption_AppliesSseS3ThenSseKms()
    {
        var bucket = await CreatePlainBucketAsync();

        await _policy.EnsureBucketEncryptionAsync(bucket, new BucketEncryptionConfig { Algorithm = BucketEncryptionAlgorithm.SSE_S3 });
        var sseS3 = await _policy.GetBucketEncryptionStatusAsync(bucket);
        Assert.Equal(BucketEncryptionStatus.Enabled, sseS3.Status);
        // SSE_S3 is expected to be reported as "AES256" with no KMS key.
        Assert.Equal("AES256", sseS3.SseAlgorithm);
        Assert.Null(sseS3.KmsKeyId);

        // The second call on the same bucket replaces the SSE-S3 rule; the key id must come back
        // unchanged.
        await _policy.EnsureBucketEncryptionAsync(bucket, new BucketEncryptionConfig { Algorithm = BucketEncryptionAlgorithm.SSE_KMS, KmsKeyId = "key-1" });
        var sseKms = await _policy.GetBucketEncryptionStatusAsync(bucket);
        Assert.Equal("aws:kms", sseKms.SseAlgorithm);
        Assert.Equal("key-1", sseKms.KmsKeyId);
    }

    [Fact]
    public async Task EnsureBucketEncryption_OnMissingBucket_WrapsS3Error()
    {
        // This bucket was never created, so the S3 call fails. That failure is expected as a
        // BUSINESS_ERROR wrapping the AmazonS3Exception.
        var ex = await Assert.ThrowsAsync<TorroZoException>(() =>
            _policy.EnsureBucketEncryptionAsync(NewBucketName(), new BucketEncryptionConfig { Algorithm = BucketEncryptionAlgorithm.SSE_S3 }));
        Assert.Equal("BUSINESS_ERROR", ex.ErrorCode);
        Assert.IsType<AmazonS3Exception>(ex.InnerException);
    }

    [Fact]
    public async Task EnsureObjectLock_CreatesMissingBucketWithLocking_ThenUpdatesIt()
    {
        var bucket = NewBucketName();
        var client = S3BucketEncryptionPolicy.CreateAmazonClient(Config);

        // The bucket does not exist yet, so the call is expected to create it with locking. The
        // raw client then reads the default retention back.
        await _policy.EnsureObjectLockEnabledAsync(bucket, ObjectLockMode.Governance, 1);
        var created = await client.GetObjectLockConfigurationAsync(new GetObjectLockConfigurationRequest { BucketName = bucket });
        Assert.Equal("GOVERNANCE", created.ObjectLockConfiguration.Rule.DefaultRetention.Mode.Value);

        // On the now-existing bucket, the mode and the days are updated in place.
        await _policy.EnsureObjectLockEnabledAsync(bucket, ObjectLockMode.Compliance, 3);
        var updated = await client.GetObjectLockConfigurationAsync(new GetObjectLockConfigurationRequest { BucketName = bucket });
        Assert.Equal("COMPLIANCE", updated.ObjectLockConfiguration.Rule.DefaultRetention.Mode.Value);
        Assert.Equal(3, updated.ObjectLockConfiguration.Rule.DefaultRetention.Days);
    }

    [Fact]
    public async Task EnsureObjectLock_OnBucketCreatedWithoutLocking_IsBusinessError()
    {
        var bucket = await CreatePlainBucketAsync();
        // A bucket created without Object Lock is expected to be refused with BUSINESS_ERROR.
        var ex = await Assert.ThrowsAsync<TorroZoException>(() => _policy.EnsureObjectLockEnabledAsync(bucket, ObjectLockMode.Governance, 1));
        Assert.Equal("BUSINESS_ERROR", ex.ErrorCode);
    }

    [Fact]
    public async Task ArgumentErrors_ThrowBeforeAnyS3Call()
    {
        // The strict mock has no setups, so any S3 call would throw. Each assertion below
        // therefore proves that validation runs before the client is touched.
        var untouched = new S3BucketEncryptionPolicy(new Mock<IAmazonS3>(MockBehavior.Strict).Object);

        // The cast selects the IAmazonS3 constructor, since a bare null would also match the
        // RestConfig overload.
        Assert.Throws<ArgumentNullException>(() => new S3BucketEncryptionPolicy((IAmazonS3)null!));
        await Assert.ThrowsAsync<ArgumentException>(() => untouched.GetBucketEncryptionStatusAsync(""));
        // A retention of 0 days is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => untouched.EnsureObjectLockEnabledAsync("bucket", ObjectLockMode.Governance, 0));
        // With SSE_KMS, a key id that is only whitespace counts as missing.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            untouched.EnsureBucketEncryptionAsync("bucket", new BucketEncryptionConfig { Algorithm = BucketEncryptionAlgorithm.SSE_KMS, KmsKeyId = " " }));
    }

    [Fact]
    public async Task GetBucketEncryptionStatus_ReportsUnavailableForNotImplementedAndUnknownAlgorithm()
    {
        // The loose mock answers by bucket name, one setup for each Unavailable case.
        var s3 = new Mock<IAmazonS3>();
        s3.Setup(c => c.GetBucketEncryptionAsync(It.Is<GetBucketEncryptionRequest>(r => r.BucketName == "not-implemented"), It.IsAny<CancellationToken>()))
            .ThrowsAsync(new AmazonS3Exception("not implemented") { StatusCode = HttpStatusCode.NotImplemented, ErrorCode = "NotImplemented" });
        // "aws:unknown" is neither AES256 nor aws:kms.
        s3.Setup(c => c.GetBucketEncryptionAsync(It.Is<GetBucketEncryptionRequest>(r => r.BucketName == "unknown-algorithm"), It.IsAny<CancellationToken>()))
            .ReturnsAsync(new GetBucketEncryptionResponse
            {
                ServerSideEncryptionConfiguration = new ServerSideEncryptionConfiguration
                {
                    ServerSideEncryptionRules = [new() { ServerSideEncryptionByDefault = new() { ServerSideEncryptionAlgorithm = new ServerSideEncryptionMethod("aws:unknown") } }]
                }
            });
        var policy = new S3BucketEncryptionPolicy(s3.Object);

        var notImplemented = await policy.GetBucketEncryptionStatusAsync("not-implemented");
        Assert.Equal(BucketEncryptionStatus.Unavailable, notImplemented.Status);
        // The evidence must name the HTTP status, here 501.
        Assert.Contains("HTTP 501", notImplemented.Evidence);

        // An unrecognised algorithm must give Unavailable rather than Enabled, with SseAlgorithm
        // left null.
        var unknown = await policy.GetBucketEncryptionStatusAsync("unknown-algorithm");
        Assert.Equal(BucketEncryptionStatus.Unavailable, unknown.Status);
        Assert.Null(unknown.SseAlgorithm);
    }
}
