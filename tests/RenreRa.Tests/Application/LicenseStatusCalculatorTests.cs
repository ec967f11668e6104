/*
 * Checks the licence rules as pure functions: which status follows from the server's status, the
 * expiry date, the grace days and any locally held status; how free-text edition names map to
 * editions; and the exact text of the canonical payload.
 */
using RenreRa.Application.DTOs.Licensing;
using RenreRa.Application.Services;
using RenreRa.Domain.Enums;
using Xunit;

namespace RenreRa.Tests.Application;

public class LicenseStatusCalculatorTests
{
    /// <summary>
    /// A fixed date keeps the expiry offsets independent of the clock.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 6, 15);

    // expiryOffset is days from today (null: no expiry); the grace period is 7 days.
    [Theory]
    [InlineData("active", 10, null, LicenseStatus.Valid)]
    [InlineData("active", 0, null, LicenseStatus.Valid)]
    [InlineData("active", null, null, LicenseStatus.Valid)]
    [InlineData("active", -3, null, LicenseStatus.Grace)]
    [InlineData("active", -7, null, LicenseStatus.Grace)]
    [InlineData("active", -8, null, LicenseStatus.Expired)]
    [InlineData("expired", 10, null, LicenseStatus.Expired)]
    [InlineData("suspended", 10, null, LicenseStatus.Suspended)]
    [InlineData("active", 10, LicenseStatus.Suspended, LicenseStatus.Suspended)]
    [InlineData("revoked", -30, LicenseStatus.Suspended, LicenseStatus.Revoked)]
    [InlineData("active", 10, LicenseStatus.Revoked, LicenseStatus.Revoked)]
    public void Computes_status_from_server_status_expiry_and_grace(string server, int? expiryOffset, LicenseStatus? local, LicenseStatus expected)
    {
        // An expiry on the day itself still counts as valid, seven days past is the last day of
        // grace, and eight days past is expired. A local Suspended or Revoked overrides an active
        // server status, and a server Revoked beats a local Suspended.
        DateOnly? expiry = expiryOffset is null ? null : Today.AddDays(expiryOffset.Value);

        Assert.Equal(expected, LicenseStatusCalculator.ComputeStatus(server, expiry, 7, local, Today));
    }

    /// <summary>
    /// Matching trims the name and ignores case; any name outside the known editions, including a
    /// bare digit, falls back to Basic.
    /// </summary>
    [Theory]
    [InlineData("business", LicenseEdition.Business)]
    [InlineData(" Enterprise ", LicenseEdition.Enterprise)]
    [InlineData("trial", LicenseEdition.Trial)]
    [InlineData("Cloud", LicenseEdition.Basic)]
    [InlineData("2", LicenseEdition.Basic)]
    public void Normalizes_the_edition_with_a_fallback_for_unknown_tiers(string raw, LicenseEdition expected) =>
        Assert.Equal(expected, LicenseStatusCalculator.NormalizeEdition(raw));

    [Fact]
    public void Canonical_payload_is_compact_json_with_sorted_keys()
    {
        // ExpiresAt is left unset and still appears as an explicit null. The non-ASCII customer id
        // stays unescaped, the keys are snake case in sorted order, and Edition is written under
        // the key tier.
        var payload = new LicenseServerPayload { LicenseId = "LIC-1", CustomerId = "Café", Product = "P", Edition = "basic", Status = "active", StartsAt = "2025-01-01" };

        Assert.Equal("{\"customer_id\":\"Café\",\"expires_at\":null,\"license_id\":\"LIC-1\",\"product\":\"P\",\"starts_at\":\"2025-01-01\",\"status\":\"active\",\"tier\":\"basic\"}",
            LicenseStatusCalculator.CanonicalizePayload(payload));
    }
}
