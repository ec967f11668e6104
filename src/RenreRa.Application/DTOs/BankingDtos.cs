/*
 * Request, result and view records for receipts, payments, cheques, cheque printing, bank
 * statement import and reconciliation, and outstanding and ageing reports. Receipts and payments
 * mirror each other field for field. A create request carries the party ledger, the payment mode
 * and ledger, optional cheque details and a list of allocations against invoices, and the create
 * result returns an id plus a WasDuplicate flag. View records expose states as lower-case strings.
 * The detail records bundle a receipt or payment with its allocations and an optional ChequeDto.
 * MappedStatementRow comes from the services namespace imported here.
 */
using RenreRa.Application.Services;

namespace RenreRa.Application.DTOs.Banking;

// ---- Receipts
public sealed record ReceiptAllocationInput
{
    /// <summary>
    /// One share of a receipt applied to a single sales invoice.
    /// </summary>
    public long SalesInvoiceId { get; init; }
    public decimal Amount { get; init; }
}

public sealed record CreateReceiptRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public DateOnly ReceiptDate { get; init; }
    public long CustomerLedgerId { get; init; }
    public long PaymentModeId { get; init; }
    public long PaymentLedgerId { get; init; }
    /// <summary>
    /// The cheque number, date and bank name are all optional fields, whatever IsPdc is set to.
    /// </summary>
    public bool IsPdc { get; init; }
    public decimal Amount { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? ChequeNumber { get; init; }
    public DateOnly? ChequeDate { get; init; }
    public string? ChequeBankName { get; init; }
    public string? Narration { get; init; }
    /// <summary>
    /// Starts as an empty list, so a receipt can be created with no allocations at all.
    /// </summary>
    public List<ReceiptAllocationInput> Allocations { get; init; } = new();
    public string? IdempotencyKey { get; init; }
}

/// <summary>
/// WasDuplicate plays the same role as IdempotentReplay on the voucher and stock results.
/// </summary>
public sealed record CreateReceiptResult(long Id, bool WasDuplicate);

public sealed record PostReceiptResult(long ReceiptId, string VoucherNumber);

public sealed record CancelReceiptResult(long ReceiptId, string ReversalNumber);

public sealed record BounceReceiptResult(long ReceiptId, string ReversalNumber);

/// <summary>Status is the lower-case ReceiptPaymentStatus name.</summary>
public sealed record ReceiptDto
{
    public long Id { get; init; }
    public string? ReceiptNumber { get; init; }
    public DateOnly ReceiptDate { get; init; }
    public long CustomerLedgerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool IsPdc { get; init; }
    public long? VoucherId { get; init; }
    public string? CancelReason { get; init; }
}

public sealed record ReceiptAllocationDto(long Id, long SalesInvoiceId, string InvoiceNumber, decimal AllocatedAmount);

/// <summary>
/// Cheque is nullable, so a receipt without a cheque carries null here.
/// </summary>
public sealed record ReceiptWithAllocationsDto(ReceiptDto Receipt, IReadOnlyList<ReceiptAllocationDto> Allocations, ChequeDto? Cheque);

// ---- Payments
public sealed record PaymentAllocationInput
{
    /// <summary>
    /// One share of a payment applied to a single purchase invoice.
    /// </summary>
    public long PurchaseInvoiceId { get; init; }
    public decimal Amount { get; init; }
}

public sealed record CreatePaymentRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public DateOnly PaymentDate { get; init; }
    public long SupplierLedgerId { get; init; }
    public long PaymentModeId { get; init; }
    public long PaymentLedgerId { get; init; }
    public bool IsPdc { get; init; }
    public decimal Amount { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? ChequeNumber { get; init; }
    public DateOnly? ChequeDate { get; init; }
    public string? ChequeBankName { get; init; }
    public string? Narration { get; init; }
    /// <summary>
    /// Starts as an empty list, so a payment can be created with no allocations.
    /// </summary>
    public List<PaymentAllocationInput> Allocations { get; init; } = new();
    public string? IdempotencyKey { get; init; }
}

public sealed record CreatePaymentResult(long Id, bool WasDuplicate);

/// <summary>
/// Only optional field is TdsSectionId, so a default instance carries null.
/// </summary>
public sealed record PostPaymentOptions
{
    public long? TdsSectionId { get; init; }
}

public sealed record PostPaymentResult(long PaymentId, string VoucherNumber);

public sealed record CancelPaymentResult(long PaymentId, string ReversalNumber);

public sealed record BouncePaymentResult(long PaymentId, string ReversalNumber);

/// <summary>Status is the lower-case ReceiptPaymentStatus name.</summary>
public sealed record PaymentDto
{
    public long Id { get; init; }
    public string? PaymentNumber { get; init; }
    public DateOnly PaymentDate { get; init; }
    public long SupplierLedgerId { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public long PaymentLedgerId { get; init; }
    public decimal Amount { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool IsPdc { get; init; }
    public long? VoucherId { get; init; }
    public string? CancelReason { get; init; }
}

public sealed record PaymentAllocationDto(long Id, long PurchaseInvoiceId, string InvoiceNumber, decimal AllocatedAmount);

/// <summary>
/// Cheque is nullable, so a payment without a cheque carries null here.
/// </summary>
public sealed record PaymentWithAllocationsDto(PaymentDto Payment, IReadOnlyList<PaymentAllocationDto> Allocations, ChequeDto? Cheque);

public sealed record CreatePaymentModeRequest
{
    public string Name { get; init; } = string.Empty;
    public bool RequiresChequeDetails { get; init; }
}

// ---- Cheques
/// <summary>Status is the lower-case ChequeStatus name.</summary>
public sealed record ChequeDto
{
    public long Id { get; init; }
    public string ChequeNumber { get; init; } = string.Empty;
    public DateOnly ChequeDate { get; init; }
    public string? BankName { get; init; }
    public decimal Amount { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool IsPdc { get; init; }
}

public sealed record ClearChequeResult(long ChequeId, long VoucherId);

/// <summary>
/// Direction, Status and SourceType are plain strings rather than enums. SourceType together with
/// SourceId names the record the cheque belongs to.
/// </summary>
public sealed record ChequeRegisterRowDto(long Id, string Direction, string ChequeNumber, DateOnly ChequeDate, string? BankName, long PartyLedgerId, string PartyName, decimal Amount, bool IsPdc, string Status, string SourceType, long SourceId);

/// <summary>
/// Each printed field has an X and a Y position. AmountWordsLine2Y has only a Y value for the
/// second line of the amount in words. The cheque size is given by width and height in millimetres.
/// </summary>
public sealed record ChequePrintConfigDto(long BankLedgerId, decimal DateX, decimal DateY, decimal PayeeX, decimal PayeeY, decimal AmountWordsX, decimal AmountWordsY, decimal AmountWordsLine2Y, decimal AmountFiguresX, decimal AmountFiguresY, decimal AcPayeeX, decimal AcPayeeY, decimal ChequeWidthMm, decimal ChequeHeightMm);

/// <summary>
/// Same positions as ChequePrintConfigDto but with no BankLedgerId field, so the request itself
/// does not name the bank ledger.
/// </summary>
public sealed record UpsertChequePrintConfigRequest
{
    public decimal DateX { get; init; }
    public decimal DateY { get; init; }
    public decimal PayeeX { get; init; }
    public decimal PayeeY { get; init; }
    public decimal AmountWordsX { get; init; }
    public decimal AmountWordsY { get; init; }
    public decimal AmountWordsLine2Y { get; init; }
    public decimal AmountFiguresX { get; init; }
    public decimal AmountFiguresY { get; init; }
    public decimal AcPayeeX { get; init; }
    public decimal AcPayeeY { get; init; }
    public decimal ChequeWidthMm { get; init; }
    public decimal ChequeHeightMm { get; init; }
}

// ---- Bank reconciliation
public sealed record BankColumnMapping
{
    public string DateCol { get; init; } = string.Empty;
    public string? ValueDateCol { get; init; }
    public string DescriptionCol { get; init; } = string.Empty;
    public string ReferenceCol { get; init; } = string.Empty;
    public string DebitCol { get; init; } = string.Empty;
    public string CreditCol { get; init; } = string.Empty;
    public string BalanceCol { get; init; } = string.Empty;
}

public sealed record SaveBankImportMappingRequest
{
    public long BankLedgerId { get; init; }
    public string Name { get; init; } = string.Empty;
    public BankColumnMapping Mapping { get; init; } = new();
}

/// <summary>
/// Unlike BankColumnMapping, ReferenceCol and BalanceCol are nullable here, and BankLedgerId is
/// optional.
/// </summary>
public sealed record BankImportMappingDto(long Id, long? BankLedgerId, string Name, string DateCol, string? ValueDateCol, string DescriptionCol, string? ReferenceCol, string DebitCol, string CreditCol, string? BalanceCol);

/// <summary>
/// TotalRows is a separate count, so it can report the full row count apart from the Rows the
/// preview returns.
/// </summary>
public sealed record ImportPreviewResult(IReadOnlyList<string> Headers, int TotalRows, IReadOnlyList<MappedStatementRow> Rows);

/// <summary>
/// ImportBatch is a string label for the import run, returned together with the inserted and
/// skipped-duplicate counts.
/// </summary>
public sealed record ImportStatementResult(string ImportBatch, int TotalRows, int Inserted, int DuplicatesSkipped);

/// <summary>Status and MatchConfidence are lower-case enum names.</summary>
public sealed record BankStatementLineDto(long Id, long BankLedgerId, DateOnly TxnDate, DateOnly? ValueDate, string? Description, string Reference, decimal Debit, decimal Credit, decimal? Balance, string Status, string? MatchConfidence, long? MatchedVoucherId);

public sealed record AutoMatchResult(int Checked, int Suggested);

public sealed record RecordBankChargeResult(long VoucherId);

/// <summary>EntryType is "debit" (deposit) or "credit" (payment).</summary>
public sealed record UnclearedBookEntryDto(long EntryId, string EntryType, decimal Amount, DateOnly VoucherDate, string? Narration, string? VoucherNumber);

/// <summary>
/// StatementBalance and Difference are nullable while the book-side figures are not, so the report
/// can be produced without a statement balance. Each uncleared total sits beside the rows behind
/// it.
/// </summary>
public sealed record ReconciliationReportDto
{
    public decimal BookBalance { get; init; }
    public decimal UnclearedDeposits { get; init; }
    public IReadOnlyList<UnclearedBookEntryDto> UnclearedDepositRows { get; init; } = [];
    public decimal UnclearedPayments { get; init; }
    public IReadOnlyList<UnclearedBookEntryDto> UnclearedPaymentRows { get; init; } = [];
    public decimal ExpectedBankPosition { get; init; }
    public decimal? StatementBalance { get; init; }
    public decimal? Difference { get; init; }
}

// ---- Outstanding
public sealed record PartyInvoiceOutstandingDto
{
    /// <summary>
    /// Id is the invoice's id, while PartyId holds the party's ledger id.
    /// </summary>
    public long Id { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateOnly InvoiceDate { get; init; }
    public DateOnly? DueDate { get; init; }
    public decimal GrandTotal { get; init; }
    /// <summary>The party's ledger id.</summary>
    public long PartyId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public decimal Outstanding { get; init; }
    /// <summary>Negative when not yet due; null when nothing is owed or there is no due date.</summary>
    public int? DaysOverdue { get; init; }
    public decimal SettledAmount { get; init; }
    public decimal NoteAmount { get; init; }
}

/// <summary>Status is the lower-case invoice status name.</summary>
public sealed record InvoiceOutstandingDto(long SalesInvoiceId, decimal Outstanding, long CustomerLedgerId, string Status);

public sealed record PurchaseInvoiceOutstandingDto(long PurchaseInvoiceId, decimal Outstanding, long SupplierLedgerId, string Status);

public sealed record OutstandingReconciliationRowDto(long LedgerId, string Name, decimal InvoiceOutstanding, decimal UnallocatedAdvances, decimal ReportOutstanding, decimal LedgerOutstanding, decimal Difference, bool Flagged);

/// <summary>
/// Buckets is keyed by strings; AgeingReportDto carries the label list beside the rows.
/// </summary>
public sealed record AgeingRowDto(long PartyId, string PartyName, decimal Total, IReadOnlyDictionary<string, decimal> Buckets);

public sealed record AgeingReportDto(IReadOnlyList<string> BucketLabels, IReadOnlyList<AgeingRowDto> Rows);

public sealed record DashboardTopPartyDto(long PartyId, string Name, decimal Amount);

/// <summary>
/// TopParties lists party id, name and amount as a separate list from the summary figures.
/// </summary>
public sealed record OutstandingDashboardDto(decimal TotalOutstanding, decimal Current, decimal Overdue, decimal DueToday, decimal DueThisWeek, decimal Over30, decimal Over90, IReadOnlyList<DashboardTopPartyDto> TopParties);

/// <summary>
/// MissingBankDetails is a flag beside the three nullable bank fields.
/// </summary>
public sealed record BulkPaymentBeneficiaryDto(long SupplierId, string SupplierName, string? BankAccountNo, string? BankIfsc, string? BankName, decimal Amount, bool MissingBankDetails);
