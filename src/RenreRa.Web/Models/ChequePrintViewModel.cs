using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Web.Models;

/// <summary>Backs the cheque print preview page - sample or real payment data.</summary>
public sealed class ChequePrintViewModel
{
    /// <summary>
    /// Used for both a sample preview and a real cheque.
    /// </summary>
    public string Title { get; init; } = "Cheque Print";
    public required ChequePrintConfigDto Config { get; init; }
    public required string PayeeName { get; init; }
    public required decimal Amount { get; init; }
    public required DateOnly PaymentDate { get; init; }
    /// <summary>
    /// True when the page shows placeholder data.
    /// </summary>
    public bool IsSample { get; init; }
}
