/*
 * Holds the fixed import templates for each migratable entity type and the view models for the
 * new-batch and reconciliation screens. Each template pairs the header row an import file is
 * expected to carry with one example row. It also maps each logical field an import reads to the
 * header that supplies it. The new-batch model carries one of these templates alongside the chosen
 * entity type and any error to show.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>One migratable entity's template — the recognised import headers and the column
/// mapping applied by default.</summary>
public sealed record MigrationTemplate(
    string[] Headers,
    string[] Example,
    IReadOnlyDictionary<string, string> DefaultMapping);

/// <summary>The static import templates shown on the new-batch screen. The mapping keys are the
/// logical fields each entity's import reads.</summary>
public static class MigrationTemplates
{
    /// <summary>
    /// Built once when the class is first used. Only six entity types have a template, so looking
    /// up any other type through the indexer throws KeyNotFoundException, which TryGetValue avoids.
    /// Within each template the example row lines up position by position with the headers: the
    /// ledger's "Amount" is the sixth header and "10000" the sixth example value. Every mapping
    /// value is one of that template's headers. The mapping dictionaries use the default string
    /// comparer, so keys such as "openingAmount" match only in exact case. The purchase template
    /// reuses the logical key receivedAmount for its "Paid" column.
    /// </summary>
    public static readonly IReadOnlyDictionary<MigrationEntityType, MigrationTemplate> All =
        new Dictionary<MigrationEntityType, MigrationTemplate>
        {
            [MigrationEntityType.Ledger] = new(
                ["Name", "Code", "Group", "GSTIN", "State", "Amount", "Type"],
                ["Cash", "CASH-01", "Cash-in-Hand", "", "Odisha", "10000", "debit"],
                new Dictionary<string, string>
                {
                    ["name"] = "Name",
                    ["code"] = "Code",
                    ["accountGroupName"] = "Group",
                    ["gstin"] = "GSTIN",
                    ["state"] = "State",
                    ["openingAmount"] = "Amount",
                    ["openingType"] = "Type"
                }),
            [MigrationEntityType.Customer] = new(
                ["Name", "Code", "GSTIN", "State", "Credit Limit", "Amount", "Type"],
                ["ABC Traders", "CUST-01", "21AAAAA0000A1Z5", "Odisha", "100000", "25000", "debit"],
                new Dictionary<string, string>
                {
                    ["name"] = "Name",
                    ["code"] = "Code",
                    ["gstin"] = "GSTIN",
                    ["state"] = "State",
                    ["creditLimit"] = "Credit Limit",
                    ["openingAmount"] = "Amount",
                    ["openingType"] = "Type"
                }),
            [MigrationEntityType.Supplier] = new(
                ["Name", "Code", "GSTIN", "State", "Amount", "Type"],
                ["XYZ Suppliers", "SUPP-01", "21BBBBB0000B1Z5", "Odisha", "15000", "credit"],
                new Dictionary<string, string>
                {
                    ["name"] = "Name",
                    ["code"] = "Code",
                    ["gstin"] = "GSTIN",
                    ["state"] = "State",
                    ["openingAmount"] = "Amount",
                    ["openingType"] = "Type"
                }),
            [MigrationEntityType.Item] = new(
                ["Code", "Name", "Unit", "Category", "HSN", "GST Rate", "Purchase Rate", "Sales Rate", "Opening Qty", "Opening Rate"],
                ["ITEM-01", "Widget", "PCS", "General", "1234", "GST 18%", "100", "150", "50", "100"],
                new Dictionary<string, string>
                {
                    ["code"] = "Code",
                    ["name"] = "Name",
                    ["unitName"] = "Unit",
                    ["categoryName"] = "Category",
                    ["hsnSac"] = "HSN",
                    ["gstRateName"] = "GST Rate",
                    ["purchaseRate"] = "Purchase Rate",
                    ["salesRate"] = "Sales Rate",
                    ["openingQty"] = "Opening Qty",
                    ["openingRate"] = "Opening Rate"
                }),
            [MigrationEntityType.OpeningInvoice] = new(
                ["Customer Code", "Invoice No", "Invoice Date", "Amount", "Received"],
                ["CUST-01", "INV-1001", "2025-04-01", "50000", "20000"],
                new Dictionary<string, string>
                {
                    ["customerCode"] = "Customer Code",
                    ["invoiceNumber"] = "Invoice No",
                    ["invoiceDate"] = "Invoice Date",
                    ["amount"] = "Amount",
                    ["receivedAmount"] = "Received"
                }),
            [MigrationEntityType.OpeningPurchase] = new(
                ["Supplier Code", "Invoice No", "Invoice Date", "Amount", "Paid"],
                ["SUPP-01", "BILL-1001", "2025-04-01", "30000", "10000"],
                new Dictionary<string, string>
                {
                    ["supplierCode"] = "Supplier Code",
                    ["invoiceNumber"] = "Invoice No",
                    ["invoiceDate"] = "Invoice Date",
                    ["amount"] = "Amount",
                    ["receivedAmount"] = "Paid"
                })
        };
}

/// <summary>Display-side state for the start-a-new-batch screen.</summary>
public sealed class NewMigrationViewModel
{
    /// <summary>
    /// Mutable, unlike the other two members, which can only be set when the model is created.
    /// </summary>
    public MigrationEntityType EntityType { get; set; }
    /// <summary>
    /// Required, so the compiler rejects any construction of this model that leaves the template
    /// unset.
    /// </summary>
    public required MigrationTemplate Template { get; init; }
    /// <summary>
    /// Null when there is nothing to report.
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Reconciliation inputs for one migration batch: expected trial-balance debit and credit totals
/// plus receivable and payable figures. The amounts are nullable so a figure left blank stays
/// distinct from one entered as zero.
/// </summary>
public sealed class ReconciliationFilterViewModel
{
    public long BatchId { get; set; }
    public decimal? TrialBalanceDebit { get; set; }
    public decimal? TrialBalanceCredit { get; set; }
    public decimal? Receivables { get; set; }
    public decimal? Payables { get; set; }
}
