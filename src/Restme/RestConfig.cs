namespace TorroZo.Restme;

/// <summary>
/// Neutral connection settings for a REST-style storage backend. The connection string is parsed
/// by the provider; the direct properties override what it names.
/// </summary>
public class RestConfig
{
    public string? ConnectionString { get; set; }

    public string? AuthKey { get; set; }

    public string? AuthSecret { get; set; }

    public string? Region { get; set; }

    public string? Endpoint { get; set; }
}
