namespace TorroZo.Restme.Abstractions;

/// <summary>
/// Checks, enforces and verifies default bucket encryption and Object Lock retention on a
/// storage backend.
/// </summary>
public interface IBucketEncryptionPolicy
{
    Task<BucketEncryptionStatusResult> GetBucketEncryptionStatusAsync(
        string bucketName,
        CancellationToken cancellationToken = default);

    Task EnsureBucketEncryptionAsync(
        string bucketName,
        BucketEncryptionConfig config,
        CancellationToken cancellationToken = default);

    Task EnsureObjectLockEnabledAsync(
        string bucketName,
        ObjectLockMode mode,
        int retentionDays,
        CancellationToken cancellationToken = default);
}
