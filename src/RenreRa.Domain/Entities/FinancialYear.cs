namespace RenreRa.Domain.Entities;

/// <summary>
/// Un-closing does NOT physically delete closing/reopen Journal rows —
/// un-closing toggles the status fields below; the Journal rows themselves
/// are the permanent audit trail.
/// </summary>
public class FinancialYear
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    /// <summary>
    /// A short label for the year; StartDate and EndDate set its actual range.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool IsClosed { get; set; }
    /// <summary>
    /// Closed-by/at and reopened-by/at stay filled after a later toggle, so they record the latest
    /// action of each kind.
    /// </summary>
    public long? ClosedBy { get; set; }
    public DateTime? ClosedAt { get; set; }
    public long? ReopenedBy { get; set; }
    public DateTime? ReopenedAt { get; set; }
    public DateTime? CreatedAt { get; set; }
}
