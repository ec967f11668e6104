/*
 * Form model for a new ledger. Code, name and account group are required, while tax ids, address,
 * credit terms, bank details and the opening balance are optional.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// Creation-time form fields for a ledger.
/// </summary>
public sealed class CreateLedgerViewModel
{
    [Required(ErrorMessage = "Enter a ledger code.")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the ledger name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// As a non-nullable long this value is never null, so the Required attribute by itself does
    /// not reject 0.
    /// </summary>
    [Required(ErrorMessage = "Choose an account group.")]
    [Display(Name = "Account group")]
    public long AccountGroupId { get; set; }

    /// <summary>
    /// Not nullable, so a form that posts no value leaves the enum's zero value.
    /// </summary>
    [Display(Name = "Ledger type")]
    public LedgerType LedgerType { get; set; }

    [Display(Name = "GSTIN")]
    public string? Gstin { get; set; }

    [Display(Name = "PAN")]
    public string? Pan { get; set; }

    public string? State { get; set; }

    [Display(Name = "State code")]
    public string? StateCode { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public string? Pincode { get; set; }

    [Display(Name = "Credit limit")]
    public decimal? CreditLimit { get; set; }

    [Display(Name = "Credit days")]
    public short? CreditDays { get; set; }

    [Display(Name = "Bank name")]
    public string? BankName { get; set; }

    [Display(Name = "Bank account no.")]
    public string? BankAccountNo { get; set; }

    [Display(Name = "Bank IFSC")]
    public string? BankIfsc { get; set; }

    [Display(Name = "Bank branch")]
    public string? BankBranch { get; set; }

    [Display(Name = "Bank account type")]
    public BankAccountType? BankAccountType { get; set; }

    /// <summary>
    /// Defaults to false, so the ledger is marked as the default bank only when the box is ticked.
    /// </summary>
    [Display(Name = "Set as default bank")]
    public bool IsDefaultBank { get; set; }

    /// <summary>
    /// Null when left blank, while the opening type below always has a value because BalanceType is
    /// not nullable.
    /// </summary>
    [Display(Name = "Opening balance")]
    public decimal? OpeningAmount { get; set; }

    [Display(Name = "Opening balance type")]
    public BalanceType OpeningType { get; set; }
}
