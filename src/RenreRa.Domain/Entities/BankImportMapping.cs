/*
 * Stores a named, company-scoped mapping from bank-statement file column names to statement
 * fields, optionally tied to one bank ledger. The date, description, debit and credit columns
 * default to empty strings, while the value date, reference and balance columns are optional.
 */
namespace RenreRa.Domain.Entities;

public class BankImportMapping
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long? BankLedgerId { get; set; }
    public string Name { get; set; } = string.Empty;

    public string DateCol { get; set; } = string.Empty;
    public string DescriptionCol { get; set; } = string.Empty;
    public string DebitCol { get; set; } = string.Empty;
    public string CreditCol { get; set; } = string.Empty;
    public string? ValueDateCol { get; set; }
    public string? ReferenceCol { get; set; }
    public string? BalanceCol { get; set; }

    public DateTime? CreatedAt { get; set; }
}
