/*
 * License editions, statuses and the events logged against a license.
 */
namespace RenreRa.Domain.Enums;

public enum LicenseEdition { Trial, Basic, Business, Enterprise }

public enum LicenseStatus { Pending, Valid, Grace, Expired, Suspended, Revoked, Unknown }

public enum LicenseEventType { Activated, Validated, Expired, GraceEnded, Suspended, Reinstated, Revoked }
