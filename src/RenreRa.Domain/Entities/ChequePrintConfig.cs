namespace RenreRa.Domain.Entities;

/// <summary>
/// Per-bank cheque-printing coordinate profile, keyed by the bank LEDGER
/// (not the cheque's bank NAME string) — one profile per distinct bank
/// account, since different banks print on cheque books of different physical
/// dimensions with different field positions.
/// </summary>
public class ChequePrintConfig
{
    public long Id { get; set; }
    public long BankLedgerId { get; set; }

    /// <summary>
    /// Positions are in cheque-page units, measured against ChequeWidthMm by ChequeHeightMm.
    /// </summary>
    public decimal DateX { get; set; }
    public decimal DateY { get; set; }

    public decimal PayeeX { get; set; }
    public decimal PayeeY { get; set; }

    public decimal AmountWordsX { get; set; }
    public decimal AmountWordsY { get; set; }

    /// <summary>
    /// The words amount runs onto a second line that shares AmountWordsX.
    /// </summary>
    public decimal AmountWordsLine2Y { get; set; }

    public decimal AmountFiguresX { get; set; }
    public decimal AmountFiguresY { get; set; }

    public decimal AcPayeeX { get; set; }
    public decimal AcPayeeY { get; set; }

    public decimal ChequeWidthMm { get; set; }
    public decimal ChequeHeightMm { get; set; }
}
