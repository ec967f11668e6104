namespace RenreRa.Application.Interfaces;

/// <summary>
/// A License Server call failed. Network = true: the server could not be reached or answered with
/// something that is not the JSON envelope, so callers may fall back offline; false: the server
/// rejected the request. Not an HttpRequestException, so transport filters never catch it.
/// </summary>
public sealed class LicenseServerException(string message, bool network, int? statusCode) : Exception(message)
{
    public bool Network { get; } = network;
    public int? StatusCode { get; } = statusCode;
}
