using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// One row per imported license key — typically exactly one row per installation
/// over its whole lifetime, since importing a replacement key supersedes the
/// previous row rather than adding a second one.
/// </summary>
public class License
{
    public long Id { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    /// <summary>
    /// A hash of the key kept beside it, so a key can be looked up without comparing the full
    /// string.
    /// </summary>
    public string LicenseKeyHash { get; set; } = string.Empty;

    public LicenseEdition Edition { get; set; }

    /// <summary>
    /// The exact <c>tier</c> string from the signed payload — preserved verbatim
    /// alongside the normalized Edition enum above, since a future edition name
    /// (e.g. "Cloud") simply won't match any enum value yet but must still be
    /// stored and shown honestly rather than mapped to something misleading.
    /// </summary>
    public string? RawEdition { get; set; }

    public string Product { get; set; } = "WelterenPro Finance";
    public string? CustomerCode { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    public Guid? InstallationId { get; set; }

    /// <summary>
    /// The raw <c>license_id</c> string from the signed payload (e.g. "LIC-09F2AC21").
    /// </summary>
    public string? ServerLicenseId { get; set; }

    public long? ActivationId { get; set; }

    public string? KeyId { get; set; }
    /// <summary>
    /// The signed payload and signature are kept, so the license can be checked again without the
    /// server.
    /// </summary>
    public string? SignedPayload { get; set; }
    public string? Signature { get; set; }

    public LicenseStatus Status { get; set; }
    public string? SuspendedReason { get; set; }
    public string? RevokedReason { get; set; }

    public DateTime? ActivatedAt { get; set; }

    /// <summary>
    /// Days the license stays usable past a failed check; the default is 7.
    /// </summary>
    public int GracePeriodDays { get; set; } = 7;
    public DateTime? LastValidatedAt { get; set; }

    /// <summary>The last successful server contact of any kind. ActivatedAt is not a substitute — it only advances on activation/reactivation/reissue, which are infrequent by design.</summary>
    public DateTime? LastServerContactAt { get; set; }

    /// <summary>
    /// The last server error, kept for display.
    /// </summary>
    public string? LastServerError { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
