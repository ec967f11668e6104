using System.Net.Http.Json;
using System.Text.Json.Serialization;
using RenreRa.Application.DTOs.Licensing;
using RenreRa.Application.Interfaces;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Hosted implementation of <see cref="ILicenseServerClient"/> that talks to the
/// License Server through the supplied HttpClient.
/// </summary>
public sealed class LicenseServerClient : ILicenseServerClient
{
    public const string ProductCode = "VEENAPRO_FINANCE";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Relative paths such as "license/activate" require the HttpClient to carry a BaseAddress.
    /// </summary>
    public LicenseServerClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Runs one request and unwraps the { success, data, message, errors } envelope.
    /// Catch only transport-level HttpRequestException / TaskCanceledException here —
    /// deliberately not Exception, so LicenseServerException and auth failures
    /// propagate unchanged.
    /// IsTransport = true: could not reach the hosted License Server / network
    ///   failure — callers may fall back to the local offline path.
    /// IsTransport = false: the call succeeded but the License Server rejected it —
    ///   show the real error, do not fall back.
    /// </summary>
    private async Task<T> CallJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // The request is disposed when the try block exits, before the response is read; the
            // response itself is never disposed here.
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }

            // A non-success HTTP status does not throw here; status codes are judged only through
            // the envelope below.
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseServerException(
                $"Could not reach the WelterenPro License Server: {ex.Message}",
                true,
                null);
        }

        Envelope<T>? envelope;
        try
        {
            // Any body that fails to deserialize is reported as a transport failure (IsTransport =
            // true), so a proxy or error page that returns HTML lets callers fall back offline
            // instead of showing a rejection.
            envelope = await response.Content.ReadFromJsonAsync<Envelope<T>>(cancellationToken);
        }
        catch (Exception)
        {
            throw new LicenseServerException(
                $"WelterenPro License Server returned a non-JSON response (HTTP {(int)response.StatusCode}).",
                true,
                (int)response.StatusCode);
        }

        // A body that parses but has success false, or a null data field, counts as a server
        // rejection (IsTransport = false); the server's message is shown when present, else the
        // HTTP status code.
        if (envelope is null || !envelope.Success || envelope.Data is null)
        {
            throw new LicenseServerException(
                envelope?.Message ?? $"WelterenPro License Server rejected the request (HTTP {(int)response.StatusCode}).",
                false,
                (int)response.StatusCode);
        }

        return envelope.Data;
    }

    public async Task<IReadOnlyList<LicenseServerPublicKey>> GetPublicKeysAsync(CancellationToken cancellationToken = default)
    {
        return await CallJsonAsync<List<LicenseServerPublicKey>>(
            HttpMethod.Get, "license/public-keys", null, cancellationToken);
    }

    public Task<LicenseServerActivateResponse> ActivateAsync(ActivateLicenseServerRequest request, CancellationToken cancellationToken = default)
    {
        return CallJsonAsync<LicenseServerActivateResponse>(
            HttpMethod.Post, "license/activate", request, cancellationToken);
    }

    public Task<LicenseServerValidateResponse> ValidateAsync(ValidateLicenseServerRequest request, CancellationToken cancellationToken = default)
    {
        return CallJsonAsync<LicenseServerValidateResponse>(
            HttpMethod.Post, "license/validate", request, cancellationToken);
    }

    /// <summary>The server-wide { success, data, message, errors } envelope.</summary>
    private sealed class Envelope<T>
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("data")]
        public T? Data { get; init; }

        [JsonPropertyName("message")]
        public string? Message { get; init; }

        [JsonPropertyName("errors")]
        public object? Errors { get; init; }
    }
}
