/*
 * Optional direction and status filters for the cheque register list.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class ChequeRegisterFilterViewModel
{
    public string? Direction { get; init; }

    public string? Status { get; init; }
}
