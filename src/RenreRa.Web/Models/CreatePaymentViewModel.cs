/*
 * Form for a supplier payment. It holds the amount, mode and source cash or bank ledger, plus
 * optional post-dated cheque details and reference. Allocation rows split the amount across the
 * supplier's invoices.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreatePaymentViewModel
{
    [Display(Name = "Supplier")]
    public long? SupplierLedgerId { get; set; }

    [Required(ErrorMessage = "Enter an amount.")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Amount must be greater than zero.")]
    public decimal Amount { get; set; }

    [Display(Name = "Payment mode")]
    public long? PaymentModeId { get; set; }

    [Display(Name = "From ledger (Cash/Bank)")]
    public long? PaymentLedgerId { get; set; }

    [Required(ErrorMessage = "Enter the payment date.")]
    [Display(Name = "Payment date")]
    [DataType(DataType.Date)]
    public DateOnly PaymentDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Display(Name = "This is a post-dated cheque")]
    public bool IsPdc { get; set; }

    [Display(Name = "Reference #")]
    public string? ReferenceNumber { get; set; }

    [Display(Name = "Cheque #")]
    public string? ChequeNumber { get; set; }

    /// <summary>
    /// Cheque fields are optional and are not tied to IsPdc by any validation here.
    /// </summary>
    [Display(Name = "Cheque date")]
    [DataType(DataType.Date)]
    public DateOnly? ChequeDate { get; set; }

    [Display(Name = "Cheque bank")]
    public string? ChequeBankName { get; set; }

    public string? Narration { get; set; }

    [Display(Name = "Post immediately")]
    public bool PostImmediately { get; set; } = true;

    /// <summary>
    /// Starts as an empty list, so a post with no rows still binds to a non-null list.
    /// </summary>
    public List<AllocationRowViewModel> Allocations { get; set; } = new();
}
