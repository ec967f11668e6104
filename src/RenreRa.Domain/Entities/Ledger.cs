/*
 * A company's account under an account group, with optional tax, address, credit and bank details.
 * Code and Name are each unique within a company.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class Ledger
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long AccountGroupId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public LedgerType LedgerType { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public string? Pincode { get; set; }
    /// <summary>
    /// Mapped to decimal(15,2) by the context's naming pass unless configured.
    /// </summary>
    public decimal? CreditLimit { get; set; }
    public short? CreditDays { get; set; }
    public string? BankAccountNo { get; set; }
    public string? BankIfsc { get; set; }
    public string? BankName { get; set; }
    /// <summary>
    /// Limited to 120 characters in FinanceDbContext.
    /// </summary>
    public string? BankBranch { get; set; }
    public BankAccountType? BankAccountType { get; set; }
    public bool IsDefaultBank { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Set on ledgers created by a migration batch, so a rollback can find them.</summary>
    public long? MigrationBatchId { get; set; }
    /// <summary>
    /// Ends in By, so the naming pass maps it to bigint unsigned like the id columns.
    /// </summary>
    public long? CreatedBy { get; set; }
}
