namespace RenreRa.Domain.Entities;

/// <summary>A licence server signing key, keyed by the key id that License.KeyId also holds.</summary>
public class LicenseServerKey
{
    public string KeyId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime FetchedAt { get; set; }
}
