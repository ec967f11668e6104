/*
 * Kinds and states used by data migration batches and rows, the source systems a certification
 * names, and support levels. Ledgers and items carry a MigrationBatchId that is cleared when the
 * batch row is deleted.
 */
namespace RenreRa.Domain.Enums;

public enum MigrationEntityType { Ledger, Customer, Supplier, Item, OpeningInvoice, OpeningPurchase }

public enum MigrationBatchStatus { Pending, Staged, Validated, Completed, Failed, RolledBack }

public enum MigrationRowMatchStatus { Pending, New, ExistingMatch }

public enum MigrationRowValidationStatus { Pending, Valid, Warning, Error }

public enum MigrationCertificationSourceSystem { Tally, Busy, Marg, GenericCsv, ExcelCsv }

public enum MigrationCertificationStatus { RequiresReview, Ready }

public enum MigrationSupportLevel { NotValidated, Standard, Full }
