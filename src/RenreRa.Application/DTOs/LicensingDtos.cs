/*
 * Records for the locally stored licence and the JSON messages exchanged with the licence server.
 * LicenseDto and LicenseStatusResult are the application's own view. The other records are wire
 * types whose JsonPropertyName attributes map PascalCase properties to the server's field names
 * under System.Text.Json. Activate and validate responses each wrap a SignedLicensePackage, which
 * pairs a payload with a key id and signature, beside activation or validation details.
 */
using System.Text.Json.Serialization;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Licensing;

/// <summary>
/// Edition is the parsed enum, and RawEdition is a nullable string kept beside it. The last server
/// contact and error are stored separately from LastValidatedAt.
/// </summary>
public sealed record LicenseDto(long Id, LicenseEdition Edition, string? RawEdition, string? CustomerCode, string Product, DateOnly StartDate, DateOnly? ExpiryDate, int GracePeriodDays, LicenseStatus Status, string? SuspendedReason, string? RevokedReason, DateTime? ActivatedAt, DateTime? LastValidatedAt, DateTime? LastServerContactAt, string? LastServerError);

public sealed record LicenseStatusResult(LicenseStatus Status, LicenseDto? License, LicenseServerPayload? Payload, string? Message)
{
    /// <summary>
    /// Returns status Pending with no licence and no payload, only the message, so having no
    /// licence is reported as Pending rather than as a separate status.
    /// </summary>
    public static LicenseStatusResult NoLicense(string message) => new(LicenseStatus.Pending, null, null, message);
}

public sealed record FeatureAccessResult(bool Allowed, string? Reason);

// License Server wire types; the server speaks snake_case (payload fields "license_id", "tier").
public sealed record ActivateLicenseServerRequest
{
    [JsonPropertyName("license_key")] public string LicenseKey { get; init; } = string.Empty;
    [JsonPropertyName("installation_id")] public string InstallationId { get; init; } = string.Empty;
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = string.Empty;
    [JsonPropertyName("app_version")] public string AppVersion { get; init; } = string.Empty;
    [JsonPropertyName("hostname")] public string Hostname { get; init; } = string.Empty;
    [JsonPropertyName("os_name")] public string OsName { get; init; } = string.Empty;
    [JsonPropertyName("os_version")] public string OsVersion { get; init; } = string.Empty;
    [JsonPropertyName("product_code")] public string ProductCode { get; init; } = string.Empty;
}

public sealed record ValidateLicenseServerRequest
{
    [JsonPropertyName("license_key")] public string LicenseKey { get; init; } = string.Empty;
    [JsonPropertyName("installation_id")] public string InstallationId { get; init; } = string.Empty;
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = string.Empty;
    [JsonPropertyName("product_code")] public string ProductCode { get; init; } = string.Empty;
}

/// <summary>
/// Its key_id field shares its name with the one in SignedLicensePackage.
/// </summary>
public sealed record LicenseServerPublicKey
{
    [JsonPropertyName("key_id")] public string KeyId { get; init; } = string.Empty;
    [JsonPropertyName("algorithm")] public string Algorithm { get; init; } = string.Empty;
    [JsonPropertyName("public_key")] public string PublicKey { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
}

public sealed record LicenseServerPayload
{
    [JsonPropertyName("license_id")] public string? LicenseId { get; init; }
    [JsonPropertyName("customer_id")] public string? CustomerId { get; init; }
    [JsonPropertyName("product")] public string Product { get; init; } = string.Empty;
    /// <summary>
    /// The wire field "tier" maps to the Edition property, so the property name and the JSON name
    /// differ here.
    /// </summary>
    [JsonPropertyName("tier")] public string Edition { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    /// <summary>
    /// StartsAt and ExpiresAt stay strings, so the JSON text is kept as received, and any date
    /// parsing happens wherever they are read.
    /// </summary>
    [JsonPropertyName("starts_at")] public string StartsAt { get; init; } = string.Empty;
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; init; }
}

public sealed record SignedLicensePackage
{
    [JsonPropertyName("key_id")] public string KeyId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a new payload, so if the JSON has no payload field the property is an empty
    /// payload rather than null.
    /// </summary>
    [JsonPropertyName("payload")] public LicenseServerPayload Payload { get; init; } = new();
    [JsonPropertyName("signature")] public string Signature { get; init; } = string.Empty;
}

public sealed record LicenseServerActivation
{
    /// <summary>
    /// Both fields are nullable, so either can be absent from the activation response.
    /// </summary>
    [JsonPropertyName("activation_id")] public long? ActivationId { get; init; }
    [JsonPropertyName("grace_period_days")] public int? GracePeriodDays { get; init; }
}

public sealed record LicenseServerValidation
{
    [JsonPropertyName("grace_period_days")] public int? GracePeriodDays { get; init; }
}

public sealed record LicenseServerActivateResponse
{
    /// <summary>
    /// License and Activation default to new instances, so a response missing either field still
    /// deserializes to non-null objects with empty values.
    /// </summary>
    [JsonPropertyName("license")] public SignedLicensePackage License { get; init; } = new();
    [JsonPropertyName("activation")] public LicenseServerActivation Activation { get; init; } = new();
}

public sealed record LicenseServerValidateResponse
{
    [JsonPropertyName("license")] public SignedLicensePackage License { get; init; } = new();
    /// <summary>
    /// Nullable with no default, unlike Activation in the activate response, so a validate response
    /// without this field leaves it null.
    /// </summary>
    [JsonPropertyName("validation")] public LicenseServerValidation? Validation { get; init; }
}
