/*
 * Manages the software license for one installation. It keeps installation and device identifiers,
 * sends activation and periodic validation requests to a license server, and checks each returned
 * package with an Ed25519 signature against cached server keys. Verified packages are upserted
 * into the Licenses table and state changes are logged as LicenseEvent rows. The "current" license
 * is always the row with the latest ActivatedAt, with ties broken by highest Id. Status is
 * recomputed locally on every read, so expiry and grace periods advance without server contact.
 * Feature checks build on that recomputed status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using RenreRa.Application.DTOs.Licensing;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Sent to the server as the app version; falls back to "1.0.0" when the assembly carries no
    /// version.
    /// </summary>
    private static readonly string AppVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    /// <summary>
    /// All methods share this one context and each saves its own changes, so several saves can
    /// happen within a single public call.
    /// </summary>
    private FinanceDbContext _dbContext;
    private ILicenseServerClient _licenseServerClient;
    private IConfiguration _configuration;

    public LicenseService(FinanceDbContext dbContext, ILicenseServerClient licenseServerClient, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _licenseServerClient = licenseServerClient;
        _configuration = configuration;
    }

    /// <summary>
    /// Maps the runtime OS to the server's platform names. Anything that is neither Windows nor
    /// macOS reports "linux".
    /// </summary>
    private static string OsName
    {
        get
        {
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    return "linux";
                }
                return "darwin";
            }
            return "win32";
        }
    }

    /// <summary>
    /// Treats the oldest Installation row as this installation's identity, ordering by CreatedAt
    /// and then Id so the choice is stable. On an empty table the first call inserts and saves a
    /// row with a fresh Guid.
    /// </summary>
    public async Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        Installation? installation = await _dbContext.Installations.OrderBy(i => i.CreatedAt).ThenBy(i => i.Id).FirstOrDefaultAsync(cancellationToken);
        if (installation != null)
        {
            return installation.Id;
        }
        installation = new Installation
        {
            Id = Guid.NewGuid()
        };
        _dbContext.Installations.Add(installation);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return installation.Id;
    }

    /// <summary>
    /// Finds the installation row, then assigns a DeviceId the first time one is asked for and
    /// persists it. Later calls return the same value.
    /// </summary>
    public async Task<Guid> GetDeviceIdAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        Guid installationId = await GetInstallationIdAsync(cancellationToken);
        Installation installation = await _dbContext.Installations.FirstAsync(i => i.Id == installationId, cancellationToken);
        if (installation.DeviceId.HasValue)
        {
            return installation.DeviceId.GetValueOrDefault();
        }
        installation.DeviceId = Guid.NewGuid();
        await _dbContext.SaveChangesAsync(cancellationToken);
        return installation.DeviceId.Value;
    }

    /// <summary>
    /// Reads every stored server key, whatever its status; callers filter by KeyId.
    /// </summary>
    private async Task<List<LicenseServerKey>> CachedTrustedKeysAsync(CancellationToken cancellationToken)
    {
        return await _dbContext.LicenseServerKeys.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Upserts the server's key list by KeyId, overwriting algorithm, key, status and fetch time.
    /// Keys the server no longer returns stay in the table. Changes are saved once at the end, so a
    /// client exception leaves the stored keys as they were.
    /// </summary>
    private async Task RefreshTrustedKeysAsync(CancellationToken cancellationToken)
    {
        IEnumerator<LicenseServerPublicKey> enumerator = (await _licenseServerClient.GetPublicKeysAsync(cancellationToken)).GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                LicenseServerPublicKey key = enumerator.Current;
                LicenseServerKey? existingKey = await _dbContext.LicenseServerKeys.FirstOrDefaultAsync(k => k.KeyId == key.KeyId, cancellationToken);
                if (existingKey == null)
                {
                    _dbContext.LicenseServerKeys.Add(new LicenseServerKey
                    {
                        KeyId = key.KeyId,
                        Algorithm = key.Algorithm,
                        PublicKey = key.PublicKey,
                        Status = key.Status,
                        FetchedAt = DateTime.UtcNow
                    });
                    continue;
                }
                existingKey.Algorithm = key.Algorithm;
                existingKey.PublicKey = key.PublicKey;
                existingKey.Status = key.Status;
                existingKey.FetchedAt = DateTime.UtcNow;
            }
        }
        finally
        {
            enumerator?.Dispose();
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

	/// <summary>
	/// Throws AccountingException "LICENSE_INVALID" unless the package verifies against a known
	/// key. A refresh from the server happens only on a cache miss.
	/// </summary>
	private async Task VerifySignedPackageAsync(SignedLicensePackage package, CancellationToken cancellationToken)
	{
		var trustedKeys = await CachedTrustedKeysAsync(cancellationToken);

		LicenseServerKey? key = trustedKeys.FirstOrDefault(k => k.KeyId == package.KeyId);

		if (key == null)
		{
			// Refresh from the server, which may return the newly-rotated key.
			try { await RefreshTrustedKeysAsync(cancellationToken); }
			catch (LicenseServerException) { }

			key = (await CachedTrustedKeysAsync(cancellationToken)).FirstOrDefault(k => k.KeyId == package.KeyId);
		}

		if (key == null)
			throw new AccountingException("LICENSE_INVALID", "License was signed with a key this installation does not recognize.");

		byte[] publicKey;
		try { publicKey = Convert.FromBase64String(key.PublicKey); }
		catch (FormatException)
		{
			throw new AccountingException("LICENSE_INVALID", "License Server returned a malformed public key.");
		}
		// Ed25519 public keys are exactly 32 bytes; any other decoded length is rejected before
		// key parameters are built.
		if (publicKey.Length != 32)
			throw new AccountingException("LICENSE_INVALID", "License Server returned a malformed public key.");

		// The signature covers the canonical form of the payload, not the JSON as received, so the
		// same canonicalization must be used here and where the package is signed.
		byte[] message = Encoding.UTF8.GetBytes(LicenseStatusCalculator.CanonicalizePayload(package.Payload));
		byte[] signature = Convert.FromBase64String(package.Signature);

		var publicKeyParameters = new Ed25519PublicKeyParameters(publicKey, 0);
		var verifier = new Ed25519Signer();
		verifier.Init(false, publicKeyParameters);
		verifier.BlockUpdate(message, 0, message.Length);
		if (!verifier.VerifySignature(signature))
			throw new AccountingException("LICENSE_INVALID",
				"License signature verification failed — this was not issued by the WelterenPro License Server or has been tampered with.");
	}
	
    /// <summary>
    /// Upserts the license row for a verified package and returns its Id. Rows are matched by the
    /// key hash, so re-activating or re-validating the same key updates one row. bumpActivatedAt
    /// makes the row the current license; existingLocalStatus lets the status calculator take the
    /// prior state into account.
    /// </summary>
    private async Task<long> StoreSignedLicenseAsync(string licenseKey, StoreLicenseContext ctx, LicenseStatus? existingLocalStatus, bool bumpActivatedAt, CancellationToken cancellationToken)
    {
        LicenseServerPayload payload = ctx.Package.Payload;
        // SHA-256 of the key's UTF-8 bytes as lowercase hex, always 64 characters, used as the
        // lookup key.
        string keyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey)));
        Guid installationId = await GetInstallationIdAsync(cancellationToken);
        string rawEdition = payload.Edition;
        LicenseEdition edition = LicenseStatusCalculator.NormalizeEdition(rawEdition);
        // Only the first ten characters (the yyyy-MM-dd part of the timestamp) are parsed, so time
        // and offset are dropped. A value shorter than ten characters throws.
        DateOnly startDate = DateOnly.Parse(payload.StartsAt.Substring(0, 10));
        DateOnly? expiryDate = ((payload.ExpiresAt != null) ? new DateOnly?(DateOnly.Parse(payload.ExpiresAt.Substring(0, 10))) : null);
        // When the server sends no grace period, 0 days is stored and used.
        int gracePeriodDays = ctx.GracePeriodDaysFromServer.GetValueOrDefault();
        LicenseStatus status = LicenseStatusCalculator.ComputeStatus(payload.Status, expiryDate, gracePeriodDays, existingLocalStatus, DateOnly.FromDateTime(DateTime.UtcNow));
        string payloadJson = JsonSerializer.Serialize(payload);
        // On an update, LicenseKey and LicenseKeyHash are left as they are.
        License? existing = await _dbContext.Licenses.FirstOrDefaultAsync(l => l.LicenseKeyHash == keyHash, cancellationToken);
        DateTime now = DateTime.UtcNow;
        if (existing != null)
        {
            existing.InstallationId = installationId;
            existing.Edition = edition;
            existing.RawEdition = rawEdition;
            existing.CustomerCode = payload.CustomerId;
            existing.Product = payload.Product;
            existing.StartDate = startDate;
            existing.ExpiryDate = expiryDate;
            existing.GracePeriodDays = gracePeriodDays;
            existing.ServerLicenseId = payload.LicenseId;
            // Validation passes no activation id, so the one recorded at activation is kept.
            existing.ActivationId = ctx.ActivationId ?? existing.ActivationId;
            existing.KeyId = ctx.Package.KeyId;
            existing.SignedPayload = payloadJson;
            existing.Signature = ctx.Package.Signature;
            existing.Status = status;
            if (bumpActivatedAt)
            {
                existing.ActivatedAt = now;
            }
            existing.LastValidatedAt = now;
            existing.LastServerContactAt = now;
            // A successful store counts as server contact, so any earlier error text is cleared.
            existing.LastServerError = null;
            await _dbContext.SaveChangesAsync(cancellationToken);
            return existing.Id;
        }
        License license = new License
        {
            LicenseKey = licenseKey,
            LicenseKeyHash = keyHash,
            Edition = edition,
            RawEdition = rawEdition,
            CustomerCode = payload.CustomerId,
            Product = payload.Product,
            StartDate = startDate,
            ExpiryDate = expiryDate,
            GracePeriodDays = gracePeriodDays,
            InstallationId = installationId,
            ServerLicenseId = payload.LicenseId,
            ActivationId = ctx.ActivationId,
            KeyId = ctx.Package.KeyId,
            SignedPayload = payloadJson,
            Signature = ctx.Package.Signature,
            Status = status,
            ActivatedAt = now,
            LastValidatedAt = now,
            LastServerContactAt = now
        };
        _dbContext.Licenses.Add(license);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return license.Id;
    }

    /// <summary>
    /// Detail objects, usually anonymous, are stored as JSON, or null when none is given. The event
    /// is saved at once, separately from the license change it records.
    /// </summary>
    private async Task LogEventAsync(long licenseId, LicenseEventType eventType, object? detail, CancellationToken cancellationToken)
    {
        _dbContext.LicenseEvents.Add(new LicenseEvent
        {
            LicenseId = licenseId,
            EventType = eventType,
            Detail = ((detail == null) ? null : JsonSerializer.Serialize(detail))
        });
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Activates a key with the server, then verifies, stores and logs it, and returns the
    /// recomputed status. The package is verified before anything is stored, so a failed signature
    /// check leaves the database untouched.
    /// </summary>
    public async Task<LicenseStatusResult> ActivateLicenseAsync(string licenseKey, long? userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        Guid installationId = await GetInstallationIdAsync(cancellationToken);
        Guid device = await GetDeviceIdAsync(cancellationToken);
        LicenseServerActivateResponse result;
        long licenseId;
        try
        {
            result = await _licenseServerClient.ActivateAsync(new ActivateLicenseServerRequest
            {
                LicenseKey = licenseKey,
                InstallationId = installationId.ToString(),
                DeviceId = device.ToString(),
                AppVersion = AppVersion,
                Hostname = Environment.MachineName,
                OsName = OsName,
                OsVersion = Environment.OSVersion.VersionString,
                ProductCode = "VEENAPRO_FINANCE"
            }, cancellationToken);
        }
        catch (LicenseServerException ex)
        {
            // Network failures and server rejections are reported with different error codes,
            // carrying the server client's message.
            throw new AccountingException(ex.Network ? "LICENSE_SERVER_UNREACHABLE" : "LICENSE_REJECTED", ex.Message);
        }
        await VerifySignedPackageAsync(result.License, cancellationToken);
        // Passing null as the previous status and true for bumpActivatedAt makes the freshly
        // activated row the current license.
        licenseId = await StoreSignedLicenseAsync(licenseKey, new StoreLicenseContext(result.License, result.Activation.ActivationId, result.Activation.GracePeriodDays), null, true, cancellationToken);
        await LogEventAsync(licenseId, LicenseEventType.Activated, new
        {
            userId = userId,
            activationId = result.Activation.ActivationId,
            status = result.License.Payload.Status
        }, cancellationToken);
        return await GetLicenseStatusAsync(cancellationToken);
    }

    /// <summary>
    /// Evaluates the current license offline. The stored payload's server status is combined with
    /// expiry, grace days, the previous local status and today's UTC date. The row is saved and an
    /// event logged only when the result differs from the stored status.
    /// </summary>
    public async Task<LicenseStatusResult> ValidateCurrentLicenseAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        License? license = await _dbContext.Licenses.OrderByDescending(l => l.ActivatedAt).ThenByDescending(l => l.Id).FirstOrDefaultAsync(cancellationToken);
        if (license == null)
        {
            return LicenseStatusResult.NoLicense("No license has been activated.");
        }
        if (license.SignedPayload == null)
        {
            // Rows without a stored payload cannot be evaluated and are reported as Unknown.
            return new LicenseStatusResult(LicenseStatus.Unknown, ToDto(license), null, "This license predates the WelterenPro License Server integration — please re-activate.");
        }
        LicenseServerPayload payload = JsonSerializer.Deserialize<LicenseServerPayload>(license.SignedPayload)!;
        DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
        LicenseStatus newStatus = LicenseStatusCalculator.ComputeStatus(payload.Status, license.ExpiryDate, license.GracePeriodDays, license.Status, today);
        if (newStatus != license.Status)
        {
            LicenseStatus previous = license.Status;
            license.Status = newStatus;
            await _dbContext.SaveChangesAsync(cancellationToken);
            // A change to Grace is logged as GraceEnded, a change to Expired as Expired, and any
            // other change as Validated.
            LicenseEventType eventType = ((newStatus == LicenseStatus.Grace) ? LicenseEventType.GraceEnded : ((newStatus == LicenseStatus.Expired) ? LicenseEventType.Expired : LicenseEventType.Validated));
            await LogEventAsync(license.Id, eventType, new
            {
                from = previous.ToString(),
                to = newStatus.ToString()
            }, cancellationToken);
        }
        return new LicenseStatusResult(newStatus, ToDto(license), payload, null);
    }

    /// <summary>
    /// Status reads always recompute through validation, so they may write a status change.
    /// </summary>
    public Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        return ValidateCurrentLicenseAsync(cancellationToken);
    }

    /// <summary>
    /// Contacts the server unless the last contact is recent or force is set. Every path ends in a
    /// local re-evaluation, so callers always get a current status.
    /// </summary>
    public async Task<LicenseStatusResult> CheckInWithServerAsync(bool force, CancellationToken cancellationToken = default(CancellationToken))
    {
        License? license = await _dbContext.Licenses.OrderByDescending(l => l.ActivatedAt).ThenByDescending(l => l.Id).FirstOrDefaultAsync(cancellationToken);
        // Licenses with no server id, or no license at all, cannot be checked in and are only
        // evaluated locally.
        if (license?.ServerLicenseId == null)
        {
            return await ValidateCurrentLicenseAsync(cancellationToken);
        }
        if (!force)
        {
            // The interval comes from configuration in milliseconds, is converted to seconds and
            // has a floor of 60. With the default, 21600000 / 1000 gives 21600 seconds; a setting
            // of 30000 gives 30, which is raised to 60.
            long intervalMs = _configuration.GetValue<long?>("License:CheckinIntervalMs") ?? 21600000;
            long intervalSeconds = Math.Max(60L, intervalMs / 1000);
            if (license.LastServerContactAt.HasValue && license.LastServerContactAt >= DateTime.UtcNow.AddSeconds(-intervalSeconds))
            {
                return await ValidateCurrentLicenseAsync(cancellationToken);
            }
        }
        Guid installationId = await GetInstallationIdAsync(cancellationToken);
        Guid device = await GetDeviceIdAsync(cancellationToken);
        LicenseServerValidateResponse result;
        try
        {
            result = await _licenseServerClient.ValidateAsync(new ValidateLicenseServerRequest
            {
                LicenseKey = license.LicenseKey,
                InstallationId = installationId.ToString(),
                DeviceId = device.ToString(),
                ProductCode = "VEENAPRO_FINANCE"
            }, cancellationToken);
        }
        catch (LicenseServerException ex)
        {
            // The stored error is cut to 500 characters, while the logged event keeps the full
            // message. LastServerContactAt is not updated here, so the next check-in tries the
            // server again.
            license.LastServerError = ((ex.Message.Length > 500) ? ex.Message.Substring(0, 500) : ex.Message);
            await _dbContext.SaveChangesAsync(cancellationToken);
            await LogEventAsync(license.Id, LicenseEventType.Validated, new
            {
                error = ex.Message,
                network = ex.Network
            }, cancellationToken);
            return await ValidateCurrentLicenseAsync(cancellationToken);
        }
        await VerifySignedPackageAsync(result.License, cancellationToken);
        // Passing the current status lets the calculator take prior local state into account, and
        // false keeps ActivatedAt unchanged, so the row stays current without re-ordering. The
        // server's grace period replaces the stored one, or becomes 0 when absent.
        await StoreSignedLicenseAsync(license.LicenseKey, new StoreLicenseContext(result.License, null, result.Validation?.GracePeriodDays), license.Status, false, cancellationToken);
        await LogEventAsync(license.Id, LicenseEventType.Validated, new
        {
            status = result.License.Payload.Status
        }, cancellationToken);
        return await ValidateCurrentLicenseAsync(cancellationToken);
    }

    /// <summary>
    /// Marks the current license Suspended locally without contacting the server. It throws
    /// NOT_FOUND when no license exists.
    /// </summary>
    public async Task SuspendLicenseAsync(string reason, long? userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        License license = await _dbContext.Licenses.OrderByDescending(l => l.ActivatedAt).ThenByDescending(l => l.Id).FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "No license to suspend.");
        license.Status = LicenseStatus.Suspended;
        license.SuspendedReason = reason;
        await _dbContext.SaveChangesAsync(cancellationToken);
        await LogEventAsync(license.Id, LicenseEventType.Suspended, new
        {
            reason = reason,
            userId = userId
        }, cancellationToken);
    }

    /// <summary>
    /// Marks the current license Revoked locally. Reinstatement accepts only Suspended, so a
    /// revoked license cannot be reinstated through this service.
    /// </summary>
    public async Task RevokeLicenseAsync(string reason, long? userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        License license = await _dbContext.Licenses.OrderByDescending(l => l.ActivatedAt).ThenByDescending(l => l.Id).FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "No license to revoke.");
        license.Status = LicenseStatus.Revoked;
        license.RevokedReason = reason;
        await _dbContext.SaveChangesAsync(cancellationToken);
        await LogEventAsync(license.Id, LicenseEventType.Revoked, new
        {
            reason = reason,
            userId = userId
        }, cancellationToken);
    }

    /// <summary>
    /// Restores a suspended license to Valid and clears the reason. The closing validation may move
    /// it straight on, for example to Expired, and log that change as well.
    /// </summary>
    public async Task<LicenseStatusResult> ReinstateLicenseAsync(long? userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        License license = await _dbContext.Licenses.OrderByDescending(l => l.ActivatedAt).ThenByDescending(l => l.Id).FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "No license to reinstate.");
        if (license.Status != LicenseStatus.Suspended)
        {
            throw new AccountingException("INVALID_STATE", "Only a suspended license can be reinstated.");
        }
        license.Status = LicenseStatus.Valid;
        license.SuspendedReason = null;
        await _dbContext.SaveChangesAsync(cancellationToken);
        await LogEventAsync(license.Id, LicenseEventType.Reinstated, new
        {
            userId = userId
        }, cancellationToken);
        return await ValidateCurrentLicenseAsync(cancellationToken);
    }

    /// <summary>
    /// Only Valid and Grace licenses pass. A feature with no EditionFeature row for the edition is
    /// allowed; otherwise the row's Enabled flag decides. For example, a Suspended license returns
    /// "License is suspended."
    /// </summary>
    public async Task<FeatureAccessResult> CheckFeatureAccessAsync(string featureKey, CancellationToken cancellationToken = default(CancellationToken))
    {
        LicenseStatusResult licenseState = await ValidateCurrentLicenseAsync(cancellationToken);
        if (licenseState.Status != LicenseStatus.Valid && licenseState.Status != LicenseStatus.Grace)
        {
            return new FeatureAccessResult(false, "License is " + licenseState.Status.ToString().ToLowerInvariant() + ".");
        }
        EditionFeature? editionFeature = await _dbContext.EditionFeatures.FirstOrDefaultAsync(f => f.Edition == licenseState.License.Edition && f.FeatureKey == featureKey, cancellationToken);
        if (editionFeature == null)
        {
            return new FeatureAccessResult(true, null);
        }
        return new FeatureAccessResult(editionFeature.Enabled, editionFeature.Enabled ? null : ("This feature requires a higher edition than \"" + licenseState.License.Edition.ToString().ToLowerInvariant() + "\"."));
    }

    /// <summary>
    /// The DTO leaves out the license key, key hash, signed payload and signature.
    /// </summary>
    private static LicenseDto ToDto(License l)
    {
        return new LicenseDto(l.Id, l.Edition, l.RawEdition, l.CustomerCode, l.Product, l.StartDate, l.ExpiryDate, l.GracePeriodDays, l.Status, l.SuspendedReason, l.RevokedReason, l.ActivatedAt, l.LastValidatedAt, l.LastServerContactAt, l.LastServerError);
    }

    /// <summary>
    /// Bundles a verified package with the activation id, which is present only on activation, and
    /// the server's grace days, which may be missing.
    /// </summary>
    private sealed record StoreLicenseContext(SignedLicensePackage Package, long? ActivationId, int? GracePeriodDaysFromServer);
}
