namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Thrown by <see cref="ManifestVerifier"/> for every manifest it refuses, so callers handle a single
/// exception type for each rejection.
/// </summary>
public sealed class ManifestVerificationException : Exception
{
    public ManifestVerificationException(string message) : base(message)
    {
    }

    public ManifestVerificationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
