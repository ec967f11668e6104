using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;

namespace RenreRa.Web.Models;

/// <summary>
/// Everything a printable sales invoice needs to render itself: the
/// invoice, its company header and the chosen layout.
/// </summary>
public sealed class PrintSalesInvoiceViewModel
{
    /// <summary>
    /// All three are required init-only members, so the view model cannot be built without them.
    /// </summary>
    public required SalesInvoiceWithItemsDto Invoice { get; init; }

    public required CompanySettingsDto Company { get; init; }

    public required string Template { get; init; }
}
