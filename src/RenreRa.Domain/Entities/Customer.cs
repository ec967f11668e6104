using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Invariant: customer.ledger.Nature == Asset at all times — enforced in
/// application services, not by a DB trigger.
/// </summary>
public class Customer
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long LedgerId { get; set; }
    /// <summary>
    /// Decides how GST is charged on sales to this customer.
    /// </summary>
    public GstRegistrationType GstRegistrationType { get; set; }
    public string? PriceLevel { get; set; }
    public long? PaymentTermId { get; set; }
    /// <summary>
    /// Marks a walk-in customer, so one ledger can stand for casual counter sales.
    /// </summary>
    public bool IsWalkin { get; set; }
    public bool IsActive { get; set; } = true;
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
