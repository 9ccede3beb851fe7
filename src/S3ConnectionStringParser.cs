/*
 * Parses the neutral connection string of a RestConfig into S3 settings. The format is a list of
 * Key=Value pairs separated by ';', with keys matched case-insensitively:
 * AccessKeyId, SecretAccessKey, Region, ServiceUrl, ForcePathStyle (true/false), UseHttp (true/false).
 * A pair without '=', an unknown key or a value that is not a boolean where one is expected is
 * malformed and raises ArgumentException.
 */
using Amazon;
using TorroZo.Restme;

namespace TorroZo.Providers;

/// <summary>
/// S3 settings read from a connection string; unset keys stay null or false.
/// </summary>
public class S3Configuration
{
    public string? AccessKeyId { get; set; }

    public string? SecretAccessKey { get; set; }

    public RegionEndpoint? Region { get; set; }

    public bool ForcePathStyle { get; set; }

    public bool UseHttp { get; set; }

    public string? ServiceUrl { get; set; }
}

public static class S3ConnectionStringParser
{
    /// <summary>
    /// Reads config.ConnectionString into an <see cref="S3Configuration"/>.
    /// </summary>
    public static S3Configuration ParseConnectionString(RestConfig config)
    {
        var result = new S3Configuration();

        foreach(var pair in (config.ConnectionString ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The value is everything after the first '=', so it may itself contain '='.
            var separator = pair.IndexOf('=');
            if(separator <= 0)
                throw new ArgumentException($"Connection string entry '{pair}' is not a Key=Value pair.", nameof(config));

            var key = pair[..separator].Trim();
            var value = pair[(separator + 1)..].Trim();

            switch(key.ToLowerInvariant())
            {
                case "accesskeyid":
                    result.AccessKeyId = value;
                    break;
                case "secretaccesskey":
                    result.SecretAccessKey = value;
                    break;
                case "region":
                    result.Region = RegionEndpoint.GetBySystemName(value);
                    break;
                case "serviceurl":
                    result.ServiceUrl = value;
                    break;
                case "forcepathstyle":
                    result.ForcePathStyle = ParseBoolean(key, value);
                    break;
                case "usehttp":
                    result.UseHttp = ParseBoolean(key, value);
                    break;
                default:
                    throw new ArgumentException($"Unknown connection string key '{key}'.", nameof(config));
            }
        }

        return result;
    }

    private static bool ParseBoolean(string key, string value)
    {
        if(!bool.TryParse(value, out var parsed))
            throw new ArgumentException($"Connection string key '{key}' expects true or false, not '{value}'.", "config");
        return parsed;
    }
}
