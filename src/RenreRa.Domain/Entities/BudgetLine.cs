namespace RenreRa.Domain.Entities;

public class BudgetLine
{
    public long Id { get; set; }
    public long BudgetId { get; set; }

    /// <summary>"YYYY-MM" format — one budget amount per calendar month.</summary>
    public string PeriodMonth { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
