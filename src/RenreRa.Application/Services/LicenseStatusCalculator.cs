using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenreRa.Application.DTOs.Licensing;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Services;

public static class LicenseStatusCalculator
{
    private static readonly JsonSerializerOptions CanonicalJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The signed form of a payload: its JSON with the keys of every object sorted ordinally, no
    /// whitespace, and non-ASCII text left unescaped.
    /// </summary>
    public static string CanonicalizePayload(LicenseServerPayload payload) => Sorted(JsonSerializer.SerializeToNode(payload))!.ToJsonString(CanonicalJson);

    private static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Sorted(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        _ => node?.DeepClone(),
    };

    /// <summary>Maps the payload tier by name, ignoring case; an unknown tier falls back to Basic, the smallest paid feature set.</summary>
    public static LicenseEdition NormalizeEdition(string raw) =>
        Enum.GetValues<LicenseEdition>().FirstOrDefault(e => string.Equals(e.ToString(), raw?.Trim(), StringComparison.OrdinalIgnoreCase), LicenseEdition.Basic);

    /// <summary>
    /// A revoked or suspended licence, by the server or locally, stays so (revoked wins; only a
    /// local reinstate lifts a suspension). Otherwise the licence is Valid up to the expiry date,
    /// in Grace for graceDays after it, then Expired; no expiry date means it never expires.
    /// </summary>
    public static LicenseStatus ComputeStatus(string payloadStatus, DateOnly? expiry, int graceDays, LicenseStatus? existingLocal, DateOnly today)
    {
        var server = payloadStatus?.Trim().ToLowerInvariant();
        if (server == "revoked" || existingLocal == LicenseStatus.Revoked) return LicenseStatus.Revoked;
        if (server == "suspended" || existingLocal == LicenseStatus.Suspended) return LicenseStatus.Suspended;
        if (server == "expired") return LicenseStatus.Expired;
        if (expiry is null || today <= expiry.Value) return LicenseStatus.Valid;
        return today <= expiry.Value.AddDays(graceDays) ? LicenseStatus.Grace : LicenseStatus.Expired;
    }
}
