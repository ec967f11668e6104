using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// The optional date range for the GST registers. Every field is nullable
/// so a register can be produced with no dates at all.
/// </summary>
public sealed class GstRegisterFilterViewModel
{
    /// <summary>
    /// Either end may be left open, so a register can run with one date, both or none.
    /// </summary>
    [Display(Name = "From date")]
    [DataType(DataType.Date)]
    public DateOnly? FromDate { get; set; }

    [Display(Name = "To date")]
    [DataType(DataType.Date)]
    public DateOnly? ToDate { get; set; }
}
