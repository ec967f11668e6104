/*
 * Form values for one bank ledger's cheque layout. Each X/Y pair places one printed field, and the
 * initializers give a starting layout for a new form.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>The cheque print layout edit form's bound model - one bank ledger, positions and sizes in millimetres.</summary>
public sealed class ChequePrintConfigFormViewModel
{
    public long BankLedgerId { get; set; }

    public string BankLedgerName { get; set; } = string.Empty;

    public decimal DateX { get; set; } = 150m;
    public decimal DateY { get; set; } = 12m;
    public decimal PayeeX { get; set; } = 22m;
    public decimal PayeeY { get; set; } = 32m;
    public decimal AmountWordsX { get; set; } = 22m;
    public decimal AmountWordsY { get; set; } = 44m;
    /// <summary>
    /// The second line of the amount in words reuses AmountWordsX, so it only needs its own Y. By
    /// default it sits 6 mm below the first line (50 − 44).
    /// </summary>
    public decimal AmountWordsLine2Y { get; set; } = 50m;
    public decimal AmountFiguresX { get; set; } = 165m;
    public decimal AmountFiguresY { get; set; } = 44m;
    public decimal AcPayeeX { get; set; } = 22m;
    public decimal AcPayeeY { get; set; } = 18m;

    public decimal ChequeWidthMm { get; set; } = 203m;
    public decimal ChequeHeightMm { get; set; } = 92m;

    public bool HasExistingConfig { get; set; }
}
