namespace TorroZo.Restme.Abstractions;

/// <summary>
/// Outcome of a bucket default-encryption probe.
/// </summary>
public enum BucketEncryptionStatus
{
    /// <summary>A default-encryption rule is in place.</summary>
    Enabled,

    /// <summary>The bucket exists but has no default-encryption rule.</summary>
    PolicyMissing,

    /// <summary>The backend could not answer or does not support the check.</summary>
    Unavailable
}

/// <summary>
/// Default-encryption algorithms a bucket can be set to.
/// </summary>
public enum BucketEncryptionAlgorithm
{
    SSE_S3,
    SSE_KMS
}

/// <summary>
/// Object Lock default retention modes.
/// </summary>
public enum ObjectLockMode
{
    Governance,
    Compliance
}

/// <summary>
/// Requested default encryption for a bucket; KmsKeyId is required for SSE-KMS only.
/// </summary>
public class BucketEncryptionConfig
{
    public BucketEncryptionAlgorithm Algorithm { get; set; }

    public string? KmsKeyId { get; set; }
}

/// <summary>
/// Provider-neutral result of a bucket default-encryption probe and the evidence behind it.
/// </summary>
public class BucketEncryptionStatusResult
{
    public BucketEncryptionStatus Status { get; }

    public string? SseAlgorithm { get; }

    public string? KmsKeyId { get; }

    public string Evidence { get; }

    public DateTimeOffset CheckedAt { get; }

    /// <summary>
    /// True only when the backend reported an enabled default-encryption rule.
    /// </summary>
    public bool IsEncryptionVerified => Status == BucketEncryptionStatus.Enabled;

    public BucketEncryptionStatusResult(
        BucketEncryptionStatus status,
        string? sseAlgorithm,
        string? kmsKeyId,
        string evidence,
        DateTimeOffset checkedAt)
    {
        Status = status;
        SseAlgorithm = sseAlgorithm;
        KmsKeyId = kmsKeyId;
        Evidence = evidence;
        CheckedAt = checkedAt;
    }
}
