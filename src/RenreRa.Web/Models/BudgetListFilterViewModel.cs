/*
 * Optional from and to dates for filtering the budget list; either may be empty.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class BudgetListFilterViewModel
{
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}
