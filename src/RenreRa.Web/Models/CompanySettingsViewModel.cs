/*
 * Editable settings for one company. It covers identity and contact details, invoice print text,
 * default ledger and godown ids, and stock, valuation and credit policies. Only the company name
 * is required. Each ledger or godown reference is a nullable id, so it can be left unset.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class CompanySettingsViewModel
{
    public long Id { get; set; }

    [Required(ErrorMessage = "Enter the company name.")]
    [Display(Name = "Company name")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Legal name")]
    public string? LegalName { get; set; }

    /// <summary>
    /// No format validation is applied to GSTIN or PAN here; any text is accepted.
    /// </summary>
    [Display(Name = "GSTIN")]
    public string? Gstin { get; set; }

    [Display(Name = "PAN")]
    public string? Pan { get; set; }

    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }

    /// <summary>
    /// Kept separate from State and not checked against it in this model.
    /// </summary>
    [Display(Name = "State code")]
    public string? StateCode { get; set; }

    public string? Pincode { get; set; }

    /// <summary>Path of the saved company logo, or null.</summary>
    public string? LogoPath { get; set; }

    [Display(Name = "Terms & Conditions (printed on invoices)")]
    public string? InvoiceTerms { get; set; }

    [Display(Name = "Footer note")]
    public string? InvoiceFooterNote { get; set; }

    /// <summary>
    /// These three ledger ids have Display names. The ids from DefaultCustomerLedgerId onward have
    /// none, so label helpers fall back to the property name.
    /// </summary>
    [Display(Name = "Retained Earnings")]
    public long? RetainedEarningsLedgerId { get; set; }

    [Display(Name = "Asset Disposal Gain/Loss")]
    public long? AssetDisposalLedgerId { get; set; }

    [Display(Name = "Migration Opening Balance")]
    public long? MigrationOpeningBalanceLedgerId { get; set; }

    /// <summary>
    /// Default ledgers for customers, sales, purchases, GST output and input, round-off, inventory,
    /// COGS, PDC, TDS, TCS and bank charges, plus the default godown. Null leaves each one unset.
    /// </summary>
    public long? DefaultCustomerLedgerId { get; set; }
    public long? SalesLedgerId { get; set; }
    public long? PurchaseLedgerId { get; set; }
    public long? OutputCgstLedgerId { get; set; }
    public long? OutputSgstLedgerId { get; set; }
    public long? OutputIgstLedgerId { get; set; }
    public long? InputCgstLedgerId { get; set; }
    public long? InputSgstLedgerId { get; set; }
    public long? InputIgstLedgerId { get; set; }
    public long? RoundOffLedgerId { get; set; }
    public long? DefaultGodownId { get; set; }
    public long? InventoryLedgerId { get; set; }
    public long? CogsLedgerId { get; set; }
    public long? PdcReceivableLedgerId { get; set; }
    public long? PdcPayableLedgerId { get; set; }
    public long? TdsPayableLedgerId { get; set; }
    public long? TcsPayableLedgerId { get; set; }
    public long? BankChargesLedgerId { get; set; }
    /// <summary>
    /// With no posted value, each policy keeps its enum's zero value.
    /// </summary>
    public NegativeStockPolicy NegativeStockPolicy { get; set; }
    public StockValuationMethod StockValuationMethod { get; set; }
    public CreditLimitPolicy CreditLimitPolicy { get; set; }
}
