/*
 * Checks, enforces and verifies default encryption and Object Lock retention on S3 buckets,
 * turning SDK responses and errors into neutral status results or TorroZoException. The client
 * comes either from the caller or from CreateAmazonClient, which merges a parsed connection string
 * with direct RestConfig properties, and it is the only state the methods share.
 * GetBucketEncryptionStatusAsync reads the first default-encryption rule and maps S3 errors
 * through ClassifyS3Error, using BucketExistsAsync to confirm a missing rule.
 * EnsureBucketEncryptionAsync writes one rule and then re-reads it through that same method to
 * verify it. EnsureObjectLockEnabledAsync checks the current lock configuration, then updates the
 * bucket or creates it with locking, and ends each successful path with VerifyObjectLockAsync,
 * which throws when the backend does not echo the requested mode and days.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Net;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using ObjectLockMode = TorroZo.Restme.Abstractions.ObjectLockMode;

namespace TorroZo.Providers;

/// <summary>
/// S3-backend implementation of <see cref="IBucketEncryptionPolicy"/>, covering
/// Amazon S3, MinIO, LocalStack, and Cloudflare R2.
///
/// Design decisions:
/// - Every method adapts the concrete AmazonS3Client; no caller domain
///   entities appear in any signature.
/// - Return values use the neutral result records from TorroZo.Restme.Abstractions.
/// - No SDK calls are made from this constructor or from any method other than
///   those explicitly triggered by a public API call.
/// - Non-S3-capable backends (absence of API, HTTP 501, reported-unsupported)
///   produce BucketEncryptionStatus.Unavailable; they never silently downgrade
///   to PolicyMissing.
/// </summary>
public class S3BucketEncryptionPolicy : IBucketEncryptionPolicy
{
    #region Private Fields

    /// <summary>
    /// Single client used by every method; it is set once in the constructor and never reassigned.
    /// </summary>
    private readonly IAmazonS3 _s3Client;

    #endregion

    #region Factory Method

    /// <summary>
    /// Builds a native <see cref="AmazonS3Client"/> from the neutral connection string.
    /// Handles all connection string formats parseable by
    /// <see cref="S3ConnectionStringParser"/>.
    /// </summary>
    public static AmazonS3Client CreateAmazonClient(RestConfig config)
    {
        // Parse connection string if provided
        S3Configuration? s3Config = null;
        // Parsing runs only for a non-empty connection string; otherwise s3Config stays null, and
        // only the direct RestConfig properties and SDK defaults shape the client.
        if(!string.IsNullOrEmpty(config.ConnectionString))
        {
            // A malformed string that raises ArgumentException is swallowed and leaves s3Config
            // null; other exception types from the parser propagate to the caller.
            try
            {
                s3Config = S3ConnectionStringParser.ParseConnectionString(config);
            }
            catch(ArgumentException)
            {
                // Fall through to direct config properties
            }
        }

        // Extract credentials — direct properties take precedence
        var accessKeyId = config.AuthKey ?? s3Config?.AccessKeyId;
        // The null-coalescing picks the direct property whenever it is non-null, so an empty
        // AuthKey or AuthSecret still overrides the parsed value, unlike Region and Endpoint
        // below, which skip empty strings.
        var secretAccessKey = config.AuthSecret ?? s3Config?.SecretAccessKey;

        // Create S3 client configuration
        var amazonS3Config = new AmazonS3Config();
        // Region precedence is a non-empty config.Region, then the parsed region, then us-east-1.
        // For example, Region "eu-west-1" together with a connection string naming another region
        // yields eu-west-1.
        if(!string.IsNullOrEmpty(config.Region))
            amazonS3Config.RegionEndpoint = RegionEndpoint.GetBySystemName(config.Region);
        else if(s3Config?.Region != null)
            amazonS3Config.RegionEndpoint = s3Config.Region;
        else
            amazonS3Config.RegionEndpoint = RegionEndpoint.USEast1;

        // Path style and plain HTTP come only from the parsed connection string; without one the
        // SDK defaults stay in place.
        if(s3Config != null)
        {
            amazonS3Config.ForcePathStyle = s3Config.ForcePathStyle;
            amazonS3Config.UseHttp = s3Config.UseHttp;
        }

        // Only set ServiceURL when explicitly configured —
        // values came from the caller, not inferred from defaults.
        if(!string.IsNullOrEmpty(config.Endpoint))
            amazonS3Config.ServiceURL = config.Endpoint;
        else if(s3Config?.ServiceUrl != null)
            amazonS3Config.ServiceURL = s3Config.ServiceUrl;

        // Both credential values pass straight through, so when neither source supplied them the
        // SDK client receives nulls unchanged.
        return new AmazonS3Client(accessKeyId, secretAccessKey, amazonS3Config);
    }

    #endregion

    #region Public Constructor

    /// <summary>
    /// Builds a client through CreateAmazonClient before delegating, so connection-string parsing
    /// happens at construction but no S3 request is sent.
    /// </summary>
    public S3BucketEncryptionPolicy(RestConfig config)
        : this(CreateAmazonClient(config))
    {
    }

    public S3BucketEncryptionPolicy(IAmazonS3 s3Client)
    {
        // A null client fails here rather than at the first S3 call.
        _s3Client = s3Client ?? throw new ArgumentNullException(nameof(s3Client));
    }

    #endregion

    #region IBucketEncryptionPolicy Implementation

    /// <summary>
    /// Reads the bucket default-encryption configuration (GetBucketEncryption) and
    /// normalizes the first rule into provider-neutral evidence.
    ///
    /// S3 distinguishes two states that this method keeps separate:
    /// - ServerSideEncryptionConfigurationNotFoundError → bucket exists, no default
    ///   encryption rule → <see cref="BucketEncryptionStatus.PolicyMissing"/>.
    /// - 501 NotImplemented / unsupported error code, or a missing bucket
    ///   → <see cref="BucketEncryptionStatus.Unavailable"/>.
    ///
    /// Network timeouts and other client exceptions are reported as
    /// <see cref="BucketEncryptionStatus.Unavailable"/> with the exception type as evidence.
    /// This method only throws for caller errors (invalid arguments) and cancellation.
    ///
    /// The KMS key id is reported only when the rule carries one; the normalization
    /// never invents a KMS key id.
    /// </summary>
    public async Task<BucketEncryptionStatusResult> GetBucketEncryptionStatusAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        // The argument check sits outside the try, so it throws instead of being turned into an
        // Unavailable result.
        if(string.IsNullOrEmpty(bucketName))
            throw new ArgumentException("Bucket name cannot be null or empty.", nameof(bucketName));

        try
        {
            var request = new GetBucketEncryptionRequest
            {
                BucketName = bucketName
            };

            // Cancellation is handed to the SDK; an OperationCanceledException is excluded by the
            // generic catch's filter and reaches the caller.
            var response = await _s3Client.GetBucketEncryptionAsync(request, cancellationToken);
            // Null-conditional access tolerates a response without a configuration, which then
            // falls through to PolicyMissing below.
            var rules = response.ServerSideEncryptionConfiguration?.ServerSideEncryptionRules;

            // Only the first rule is inspected; a first rule without an algorithm counts as no
            // rule, even if later rules exist.
            if(rules is { Count: > 0 } &&
                rules[0].ServerSideEncryptionByDefault?.ServerSideEncryptionAlgorithm != null)
            {
                var byDefault = rules[0].ServerSideEncryptionByDefault;
                var algorithm = byDefault!.ServerSideEncryptionAlgorithm.Value;

                // Only canonicalize: reject anything that is not an explicit SSE method
                // rather than guessing.
                if(algorithm != ServerSideEncryptionMethod.AES256.Value &&
                   algorithm != ServerSideEncryptionMethod.AWSKMS.Value)
                {
                    // An unrecognized value is reported as Unavailable rather than Enabled, so
                    // callers only ever see one of the two canonical algorithm strings.
                    return new BucketEncryptionStatusResult(
                        BucketEncryptionStatus.Unavailable,
                        sseAlgorithm: null,
                        kmsKeyId: null,
                        evidence: $"GetBucketEncryption returned an unrecognized SSE algorithm: {algorithm}",
                        DateTimeOffset.UtcNow);
                }

                // A blank or whitespace-only key id is normalized to null, so callers see either a
                // real id or nothing.
                var kmsKeyId = string.IsNullOrWhiteSpace(byDefault.ServerSideEncryptionKeyManagementServiceKeyId)
                    ? null
                    : byDefault.ServerSideEncryptionKeyManagementServiceKeyId;

                // Evidence records the rule count and the algorithm; for example, two rules whose
                // first uses AES256 give "2 rule(s); algorithm=AES256".
                return new BucketEncryptionStatusResult(
                    BucketEncryptionStatus.Enabled,
                    sseAlgorithm: algorithm,
                    kmsKeyId: kmsKeyId,
                    evidence: $"GetBucketEncryption returned {rules.Count} rule(s); algorithm={algorithm ?? "unspecified"}",
                    DateTimeOffset.UtcNow);
            }

            // The backend reported the probe as complete but returned no default rule.
            return new BucketEncryptionStatusResult(
                BucketEncryptionStatus.PolicyMissing,
                sseAlgorithm: null,
                kmsKeyId: null,
                evidence: "GetBucketEncryption succeeded but returned no default-encryption rules",
                DateTimeOffset.UtcNow);
        }
        catch(AmazonS3Exception ex)
        {
            // ClassifyS3Error yields PolicyMissing only for the encryption-configuration-not-found
            // code; every other S3 error comes back as Unavailable.
            var status = ClassifyS3Error(ex);
            // For example, a 501 reply with code NotImplemented reads "HTTP 501 NotImplemented,
            // error code NotImplemented".
            var evidence = $"S3 API error: HTTP {(int)ex.StatusCode} {ex.StatusCode}, error code {ex.ErrorCode ?? "none"}";

            // A missing default rule only means PolicyMissing when the bucket exists.
            if(status == BucketEncryptionStatus.PolicyMissing)
            {
                // BucketExistsAsync returns false only on a 404; any other failure lands in the
                // catch below.
                try
                {
                    // A 404 on the location lookup turns the answer into Unavailable, because a
                    // bucket that does not exist cannot lack a policy.
                    if(!await BucketExistsAsync(bucketName, cancellationToken))
                        status = BucketEncryptionStatus.Unavailable;
                }
                catch(Exception checkEx) when(checkEx is not OperationCanceledException)
                {
                    // Cannot tell whether the bucket exists, so PolicyMissing cannot be confirmed.
                    status = BucketEncryptionStatus.Unavailable;
                    // The existence-check failure is appended to the original evidence; a 403
                    // there adds "; bucket existence check: HTTP 403 Forbidden, error code ..."
                    // after the first error.
                    evidence += checkEx is AmazonS3Exception checkS3Ex
                        ? $"; bucket existence check: HTTP {(int)checkS3Ex.StatusCode} {checkS3Ex.StatusCode}, error code {checkS3Ex.ErrorCode ?? "none"}"
                        : "; bucket existence check failed: " + checkEx.GetType().Name;
                }
            }

            // Error results never carry an algorithm or key id.
            return new BucketEncryptionStatusResult(
                status,
                sseAlgorithm: null,
                kmsKeyId: null,
                evidence: evidence,
                DateTimeOffset.UtcNow);
        }
        catch(Exception ex) when(ex is not OperationCanceledException)
        {
            // Genuine probe failure: timeout, DNS — no backend response classified.
            return new BucketEncryptionStatusResult(
                BucketEncryptionStatus.Unavailable,
                sseAlgorithm: null,
                kmsKeyId: null,
                evidence: $"Probe failed before an S3 response was received: {ex.GetType().Name}",
                DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Applies (enables or updates) the bucket default-encryption configuration.
    /// </summary>
    public async Task EnsureBucketEncryptionAsync(
        string bucketName,
        BucketEncryptionConfig config,
        CancellationToken cancellationToken = default)
    {
        // Validation checks the bucket name, then a null config, then the algorithm range, then
        // the KMS key, and each check throws before any S3 call.
        if(string.IsNullOrEmpty(bucketName))
            throw new ArgumentException("Bucket name cannot be null or empty.", nameof(bucketName));
        if(config == null)
            throw new ArgumentNullException(nameof(config));
        if(config.Algorithm != BucketEncryptionAlgorithm.SSE_S3 &&
           config.Algorithm != BucketEncryptionAlgorithm.SSE_KMS)
        {
            // Rejects enum values outside the two supported algorithms, such as an undefined
            // integer cast to the enum.
            throw new ArgumentOutOfRangeException(nameof(config), "Unsupported bucket encryption algorithm.");
        }
        // Whitespace-only key ids count as missing for SSE-KMS; for SSE-S3 the key id is not
        // checked at all.
        if(config.Algorithm == BucketEncryptionAlgorithm.SSE_KMS && string.IsNullOrWhiteSpace(config.KmsKeyId))
            throw new ArgumentException("KmsKeyId is required when Algorithm is SSE-KMS.", nameof(config));

        try
        {
            // The request carries exactly one default-encryption rule, built from the validated
            // config.
            var request = new PutBucketEncryptionRequest
            {
                BucketName = bucketName,
                ServerSideEncryptionConfiguration = new ServerSideEncryptionConfiguration
                {
                    ServerSideEncryptionRules = new List<ServerSideEncryptionRule>
                    {
                        new() {
                            // The key id is attached only for SSE-KMS; for SSE-S3 it stays null
                            // even if the config carries one.
                            ServerSideEncryptionByDefault = new ServerSideEncryptionByDefault
                            {
                                ServerSideEncryptionAlgorithm = config.Algorithm == BucketEncryptionAlgorithm.SSE_KMS
                                    ? ServerSideEncryptionMethod.AWSKMS
                                    : ServerSideEncryptionMethod.AES256,
                                ServerSideEncryptionKeyManagementServiceKeyId = config.Algorithm == BucketEncryptionAlgorithm.SSE_KMS ? config.KmsKeyId : null
                            }
                        }
                    }
                }
            };

            // A failure here is an AmazonS3Exception, which the catch below wraps with its HTTP
            // status and code.
            await _s3Client.PutBucketEncryptionAsync(request, cancellationToken);

            // Re-read and verify the backend reports the requested posture.
            var evidence = await GetBucketEncryptionStatusAsync(bucketName, cancellationToken);
            // The expected value is the SDK's canonical algorithm string, the same form
            // GetBucketEncryptionStatusAsync returns as SseAlgorithm for Enabled results.
            var expectedAlgorithm = config.Algorithm == BucketEncryptionAlgorithm.SSE_KMS
                ? ServerSideEncryptionMethod.AWSKMS.Value
                : ServerSideEncryptionMethod.AES256.Value;

            // Verification fails on any one of three checks: the result is not verified, the
            // algorithm differs from the requested one, or, for SSE-KMS, the reported key id
            // differs from the requested one in an ordinal, case-sensitive comparison.
            if(!evidence.IsEncryptionVerified ||
               !string.Equals(evidence.SseAlgorithm, expectedAlgorithm, StringComparison.Ordinal) ||
               (config.Algorithm == BucketEncryptionAlgorithm.SSE_KMS && !string.Equals(evidence.KmsKeyId, config.KmsKeyId, StringComparison.Ordinal)))
            {
                // The message includes the observed status and evidence, so the caller can see a
                // re-read that reported Unavailable or PolicyMissing.
                throw new TorroZoException(
                    $"Bucket encryption enforcement failed for bucket '{bucketName}': " +
                    $"backend reports {evidence.Status} after PutBucketEncryption; " +
                    $"requested algorithm={expectedAlgorithm}, observed algorithm={evidence.SseAlgorithm ?? "none"}. " +
                    $"Evidence: {evidence.Evidence}",
                    errorCode: "BUSINESS_ERROR");
            }
        }
        catch(AmazonS3Exception ex)
        {
            // S3 errors from the write are rethrown with the original exception as inner
            // exception; apart from cancellation, errors during the re-read were already turned
            // into results by GetBucketEncryptionStatusAsync.
            throw new TorroZoException(
                $"Bucket encryption enforcement failed for bucket '{bucketName}': " +
                $"HTTP {(int)ex.StatusCode} {ex.StatusCode}, error code {ex.ErrorCode ?? "none"}",
                ex,
                errorCode: "BUSINESS_ERROR");
        }
    }

    /// <summary>
    /// Enables S3 Object Lock preconditions without guessing: if the bucket already
    /// has Object Lock enabled, this updates the default retention via
    /// PutObjectLockConfiguration; if the bucket does not exist, it is created with
    /// Object Lock enabled and the configuration applied.
    /// An existing bucket without Object Lock surfaces a deterministic error rather
    /// than silently downgrading, since backends such as MinIO cannot enable Object
    /// Lock after creation.
    /// </summary>
    public async Task EnsureObjectLockEnabledAsync(
        string bucketName,
        ObjectLockMode mode,
        int retentionDays,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any S3 call; zero or negative day counts are rejected.
        if(string.IsNullOrEmpty(bucketName))
            throw new ArgumentException("Bucket name cannot be null or empty.", nameof(bucketName));
        if(retentionDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(retentionDays), "Retention period must be greater than zero.");

        // Any mode other than Compliance, including undefined enum values, maps to GOVERNANCE.
        var modeValue = mode == ObjectLockMode.Compliance ? "COMPLIANCE" : "GOVERNANCE";

        // The update is reached only for an existing bucket whose configuration reports Object
        // Lock enabled; the catch clauses handle missing buckets and unsupported backends.
        try
        {
            // Object Lock must already be enabled on an existing bucket; otherwise
            // the bucket is reported honestly — never faked.
            var existingConfig = await _s3Client.GetObjectLockConfigurationAsync(
                new GetObjectLockConfigurationRequest { BucketName = bucketName },
                cancellationToken);

            // A response without a configuration, or with locking not marked Enabled, is rejected
            // here instead of being updated.
            if(existingConfig.ObjectLockConfiguration?.ObjectLockEnabled != ObjectLockEnabled.Enabled)
            {
                throw new TorroZoException(
                    $"Object Lock is not enabled for bucket '{bucketName}'. Object Lock " +
                    $"cannot be enabled on an existing bucket by backends such as MinIO " +
                    $"— create the bucket with Object Lock enabled.",
                    errorCode: "BUSINESS_ERROR");
            }

            // Replaces the default retention rule on a bucket that already reports Object Lock
            // enabled.
            await _s3Client.PutObjectLockConfigurationAsync(
                new PutObjectLockConfigurationRequest
                {
                    BucketName = bucketName,
                    ObjectLockConfiguration = BuildObjectLockConfiguration(modeValue, retentionDays)
                },
                cancellationToken);

            // Because the NotFound filter below covers this whole try, a 404 from the update or
            // from this re-read also sends control to the existence check and possible creation.
            await VerifyObjectLockAsync(bucketName, modeValue, retentionDays, cancellationToken);
        }
        catch(AmazonS3Exception missingEx) when(missingEx.StatusCode == HttpStatusCode.NotFound
            || (missingEx.ErrorCode ?? string.Empty).Contains("NoSuchObjectLockConfiguration", StringComparison.OrdinalIgnoreCase))
        {
            // Either the bucket does not exist or it has no Object Lock configuration.
            // Check existence to tell the two apart.
            if(!await BucketExistsAsync(bucketName, cancellationToken))
            {
                // The bucket does not exist: create it with Object Lock enabled and
                // apply the configuration.
                await _s3Client.PutBucketAsync(
                    new PutBucketRequest
                    {
                        BucketName = bucketName,
                        ObjectLockEnabledForBucket = true
                    },
                    cancellationToken);

                // PutBucketAsync sits outside this try, so a failed creation propagates as a raw
                // AmazonS3Exception; only S3 errors from the configuration and verification calls
                // are wrapped here.
                try
                {
                    // Applies the same configuration as the existing-bucket path, now to the
                    // freshly created bucket.
                    await _s3Client.PutObjectLockConfigurationAsync(
                        new PutObjectLockConfigurationRequest
                        {
                            BucketName = bucketName,
                            ObjectLockConfiguration = BuildObjectLockConfiguration(modeValue, retentionDays)
                        },
                        cancellationToken);

                    // Reads the configuration back from the new bucket and throws on any mismatch.
                    await VerifyObjectLockAsync(bucketName, modeValue, retentionDays, cancellationToken);
                }
                catch(AmazonS3Exception enableEx)
                {
                    // Honest reporting: if the backend created the bucket without Object
                    // Lock, surface a deterministic error instead of a fake success.
                    throw new TorroZoException(
                        $"Object Lock enforcement failed for bucket '{bucketName}': bucket created without Object Lock " +
                        $"and the backend cannot enable Object Lock on an existing bucket. " +
                        $"Create the bucket with Object Lock enabled instead. HTTP {(int)enableEx.StatusCode} {enableEx.StatusCode}, " +
                        $"error code {enableEx.ErrorCode ?? "none"}",
                        enableEx,
                        errorCode: "BUSINESS_ERROR");
                }
            }
            else
            {
                // The bucket exists but without Object Lock: the backend cannot enable
                // Object Lock afterwards.
                throw new TorroZoException(
                    $"Object Lock is not enabled for bucket '{bucketName}' and the backend " +
                    $"cannot enable Object Lock on an existing bucket. Create the bucket " +
                    $"with Object Lock enabled.",
                    errorCode: "BUSINESS_ERROR");
            }
        }
        catch(AmazonS3Exception ex) when(ClassificationIndicatesUnavailable(ex))
        {
            // Reached only when the NotFound filter did not match, for a 501 or 405 status or an
            // unsupported-operation code; other S3 errors propagate unwrapped.
            throw new TorroZoException(
                $"Object Lock enforcement failed for bucket '{bucketName}': backend does not support Object Lock. " +
                $"HTTP {(int)ex.StatusCode} {ex.StatusCode}, error code {ex.ErrorCode ?? "none"}",
                ex,
                errorCode: "BUSINESS_ERROR");
        }
    }

    /// <summary>
    /// Classifies an S3 error from the bucket-encryption probe.
    /// A missing default-encryption configuration maps to
    /// <see cref="BucketEncryptionStatus.PolicyMissing"/>; HTTP 501, unsupported-API
    /// error codes and every other error map to
    /// <see cref="BucketEncryptionStatus.Unavailable"/>.
    /// </summary>
    internal static BucketEncryptionStatus ClassifyS3Error(AmazonS3Exception ex)
    {
        // The 501 check comes first, so a 501 reply is Unavailable even if its code names a
        // missing encryption configuration.
        if(ex.StatusCode == HttpStatusCode.NotImplemented)
            return BucketEncryptionStatus.Unavailable;

        // A null error code becomes empty, which matches no substring and so falls through to
        // Unavailable.
        var errorCode = ex.ErrorCode ?? string.Empty;

        // Default-encryption not configured on the bucket: real but expected answer.
        if(errorCode.Contains("ServerSideEncryptionConfigurationNotFound", StringComparison.OrdinalIgnoreCase))
            return BucketEncryptionStatus.PolicyMissing;

        // Explicit unsupported-API markers from the backend.
        if(errorCode.Contains("NotImplemented", StringComparison.OrdinalIgnoreCase) ||
           errorCode.Contains("NotSupported", StringComparison.OrdinalIgnoreCase) ||
           errorCode.Contains("KMS", StringComparison.OrdinalIgnoreCase) ||
           errorCode.Contains("NotInitialized", StringComparison.OrdinalIgnoreCase) ||
           errorCode.Contains("MethodNotAllowed", StringComparison.OrdinalIgnoreCase))
        {
            // Matching is case-insensitive and by substring, so any code containing, for example,
            // "kms" in any case lands here.
            return BucketEncryptionStatus.Unavailable;
        }

        // Every error not matched above, such as 403 AccessDenied or NoSuchBucket, is Unavailable;
        // PolicyMissing is never the default.
        return BucketEncryptionStatus.Unavailable;
    }

    /// <summary>
    /// Returns true when the AmazonS3Exception indicates the backend is healthy but
    /// does not support the specific Object Lock operation (i.e. Unavailable, not fallback).
    /// </summary>
    private static bool ClassificationIndicatesUnavailable(AmazonS3Exception ex)
    {
        // Status 501 and status 405 count as unsupported whatever the error code says.
        if(ex.StatusCode == HttpStatusCode.NotImplemented ||
           ex.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return true;
        }

        var errorCode = ex.ErrorCode ?? string.Empty;
        // Otherwise only case-insensitive substrings of the error code decide; unlike
        // ClassifyS3Error, a code containing KMS or NotInitialized does not qualify here.
        return errorCode.Contains("NotImplemented", StringComparison.OrdinalIgnoreCase) ||
               errorCode.Contains("NotSupported", StringComparison.OrdinalIgnoreCase) ||
               errorCode.Contains("MethodNotAllowed", StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Existence check that treats only a 404 as a missing bucket and never wraps
    /// unrelated exceptions — the caller decides how they classify.
    /// </summary>
    private async Task<bool> BucketExistsAsync(
        string bucketName,
        CancellationToken cancellationToken)
    {
        try
        {
            // GetBucketLocation serves as the probe; any successful reply means the bucket exists,
            // whatever location it returns.
            await _s3Client.GetBucketLocationAsync(
                new GetBucketLocationRequest { BucketName = bucketName },
                cancellationToken);

            return true;
        }
        catch(AmazonS3Exception ex) when(ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only a 404 means missing; 403 and every other failure propagate so that each caller
            // classifies them itself.
            return false;
        }
    }

    /// <summary>
    /// Re-reads the live Object Lock posture and confirms mode/retention match the
    /// request. Fail-closed: any mismatch, missing mode, or missing configuration is
    /// reported instead of assumed.
    /// </summary>
    private async Task VerifyObjectLockAsync(
        string bucketName,
        string modeValue,
        int retentionDays,
        CancellationToken cancellationToken)
    {
        var response = await _s3Client.GetObjectLockConfigurationAsync(
            new GetObjectLockConfigurationRequest { BucketName = bucketName },
            cancellationToken);

        var configuration = response.ObjectLockConfiguration;
        // Any link in these chains may be null; a null makes enabled false or leaves mode or days
        // null, and either fails the comparison below.
        var enabled = configuration?.ObjectLockEnabled == ObjectLockEnabled.Enabled;
        var mode = configuration?.Rule?.DefaultRetention?.Mode;
        var days = configuration?.Rule?.DefaultRetention?.Days;

        // All three must match; for example, a backend reporting GOVERNANCE for 30 days when
        // COMPLIANCE for 30 days was requested fails on mode alone.
        if(!enabled || mode != modeValue || days != retentionDays)
        {
            throw new TorroZoException(
                $"Object Lock enforcement failed for bucket '{bucketName}': backend did not confirm " +
                $"the requested {modeValue} retention for {retentionDays} days (fail-closed).",
                errorCode: "BUSINESS_ERROR");
        }
    }

    /// <summary>
    /// Shared by both update paths, so existing and newly created buckets receive identical
    /// retention rules.
    /// </summary>
    private static ObjectLockConfiguration BuildObjectLockConfiguration(string modeValue, int retentionDays)
    {
        // Retention is expressed in days only, with Years left unset, and locking is marked
        // Enabled in every configuration built here.
        return new ObjectLockConfiguration
        {
            ObjectLockEnabled = ObjectLockEnabled.Enabled,
            Rule = new ObjectLockRule
            {
                DefaultRetention = new DefaultRetention
                {
                    Mode = new ObjectLockRetentionMode(modeValue),
                    Days = retentionDays
                }
            }
        };
    }

    #endregion
}
