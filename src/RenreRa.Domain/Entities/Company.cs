using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class Company
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    /// <summary>
    /// The GST state code, which is compared with the party's to choose CGST/SGST or IGST.
    /// </summary>
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
    public string Country { get; set; } = "India";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>
    /// Printed verbatim at the bottom of every quotation/sales-order/invoice/
    /// credit-note PDF — the display layer intentionally performs no automatic
    /// line wrapping of its own, so the author is responsible for embedding
    /// "\n" in this string wherever a break is wanted. Plain text only.
    /// </summary>
    public string? InvoiceTerms { get; set; }
    public string? InvoiceFooterNote { get; set; }
    /// <summary>
    /// Month number, 1 to 12; 4 starts the year in April as the Indian financial year does.
    /// </summary>
    public byte FyStartMonth { get; set; } = 4;
    public long? DefaultCustomerLedgerId { get; set; }
    public long? SalesLedgerId { get; set; }
    public long? PurchaseLedgerId { get; set; }
    /// <summary>
    /// Output tax ledgers receive GST collected on sales; the Input ones below receive GST paid on
    /// purchases.
    /// </summary>
    public long? OutputCgstLedgerId { get; set; }
    public long? OutputSgstLedgerId { get; set; }
    public long? OutputIgstLedgerId { get; set; }
    public long? InputCgstLedgerId { get; set; }
    public long? InputSgstLedgerId { get; set; }
    public long? InputIgstLedgerId { get; set; }
    /// <summary>
    /// Takes the small difference left when invoice totals are rounded.
    /// </summary>
    public long? RoundOffLedgerId { get; set; }

    /// <summary>The godown stock documents (GRN/Sales Invoice) draw from when
    /// the document itself doesn't specify one explicitly. Nullable only to
    /// avoid a circular dependency at company-creation time (the godown row
    /// can't be seeded until the company row exists).</summary>
    public long? DefaultGodownId { get; set; }
    /// <summary>
    /// Decides whether a sale may drive stock below zero.
    /// </summary>
    public NegativeStockPolicy NegativeStockPolicy { get; set; }
    /// <summary>
    /// The valuation method for stock; changing it changes the cost of goods sold reported
    /// afterwards.
    /// </summary>
    public StockValuationMethod StockValuationMethod { get; set; }

    /// <summary>The single system-wide item-stock-value ledger.</summary>
    public long? InventoryLedgerId { get; set; }

    /// <summary>The single system-wide Cost of Goods Sold ledger.</summary>
    public long? CogsLedgerId { get; set; }
    /// <summary>
    /// PDC receivable and payable ledgers, set apart from the cheque register's bank-only posting.
    /// </summary>
    public long? PdcReceivableLedgerId { get; set; }
    public long? PdcPayableLedgerId { get; set; }
    /// <summary>
    /// Decides what happens when a customer's sale would exceed its credit limit.
    /// </summary>
    public CreditLimitPolicy CreditLimitPolicy { get; set; }
    public long? TdsPayableLedgerId { get; set; }
    public long? TcsPayableLedgerId { get; set; }
    public long? BankChargesLedgerId { get; set; }

    /// <summary>JSON array, e.g. [30,60,90] — flexible without a schema change if the day-ranges need adjusting later.</summary>
    public string? AgeingBucketsJson { get; set; }

    /// <summary>The equity/reserves ledger year-end net P&amp;L sweeps into by default.</summary>
    public long? RetainedEarningsLedgerId { get; set; }

    /// <summary>The single system ledger every asset-disposal proceed/loss/reversal clearing leg posts to by default.</summary>
    public long? AssetDisposalLedgerId { get; set; }

    /// <summary>The migration Opening Balance suspense ledger — used ONLY by the migration wizard, never for operational voucher posting.</summary>
    public long? MigrationOpeningBalanceLedgerId { get; set; }

    /// <summary>
    /// Set to stop changes to the company's books.
    /// </summary>
    public bool IsLocked { get; set; }

    public bool IsActive { get; set; } = true;
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
