namespace TorroZo.Restme;

/// <summary>
/// Error raised by TorroZo providers, carrying a machine-readable error code such as
/// "BUSINESS_ERROR" beside the message.
/// </summary>
public class TorroZoException : Exception
{
    public string ErrorCode { get; }

    public TorroZoException(string message, string errorCode)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public TorroZoException(string message, Exception innerException, string errorCode)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}
