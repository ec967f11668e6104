namespace RenreRa.Domain.Entities;

public class Budget
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>
    /// The ledger or the account group must be set (enforced by a DB CHECK
    /// constraint), since a budget that constrains nothing is meaningless.
    /// </summary>
    public long? LedgerId { get; set; }
    public long? AccountGroupId { get; set; }
    public long? CostCentreId { get; set; }
    public long? BranchId { get; set; }

    /// <summary>
    /// A percentage of the budget at which an alert is raised, e.g. 80 on 100000 alerts at 80000.
    /// </summary>
    public decimal? AlertThresholdPct { get; set; }
    /// <summary>
    /// When true, going over the budget stops posting instead of only warning.
    /// </summary>
    public bool BlockOverBudget { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
