/*
 * Builds sales and purchase register reports by running hand-written MySQL queries through the EF
 * Core context, giving one row per non-deleted invoice of a company and financial year. Each
 * method sends optional date and status filters as parameters that become NULL when not supplied.
 * It reads the rows into a private flat class whose property names match the SQL column aliases,
 * then maps them to DTOs. Line-item discounts are summed in SQL next to the invoice header
 * amounts. The sales and purchase methods mirror each other, pairing sales with customer and
 * purchase with supplier.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    /// <summary>
    /// Returns the company's sales invoices for one financial year, newest invoice date first and,
    /// on equal dates, higher ID first; an invoice whose customer is soft-deleted is left out by
    /// the inner join and its filter.
    /// </summary>
    public async Task<IReadOnlyList<SalesRegisterRowDto>> GetSalesRegisterAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        VoucherStatus? status,
        CancellationToken cancellationToken)
    {
        // The LEFT JOIN to non-deleted line items yields one joined row per item, and GROUP BY
        // folds them back to one row per invoice while SUM totals their discounts. For example,
        // items with discounts 5 and 3 plus a deleted item with 10 give ItemDiscountAmount 8. An
        // invoice with no live items still appears because of the LEFT JOIN, and IFNULL turns its
        // NULL sum into 0. Each optional filter is skipped when its parameter is NULL.
        const string sql = """
SELECT
  sales.ID AS SalesID,
  sales.CompanyID AS CompanyID,
  sales.InvoiceNumber,
  sales.InvoiceDate,
  sales.Status,
  sales.SubTotal,
  sales.DiscountAmount AS VoucherDiscountAmount,
  sales.TaxableAmount,
  sales.TaxAmount,
  sales.TotalAmount,
  IFNULL(SUM(ItemDiscount.DiscountAmount), 0) AS ItemDiscountAmount,
  customer.Name AS PartyName,
  company.LegalName AS CompanyName
FROM sales
INNER JOIN customer ON customer.ID = sales.CustomerID
INNER JOIN company ON company.ID = sales.CompanyID
LEFT JOIN (
  SELECT
    si.SalesID,
    si.DiscountAmount
  FROM salesitem si
  WHERE si.IsDeleted = 0
) ItemDiscount ON ItemDiscount.SalesID = sales.ID
WHERE sales.CompanyID = @CompanyId
  AND sales.FinancialYearID = @FinancialYearId
  AND sales.IsDeleted = 0
  AND customer.IsDeleted = 0
  AND (@Status IS NULL OR sales.Status = @Status)
  AND (@FromDate IS NULL OR sales.InvoiceDate >= @FromDate)
  AND (@ToDate IS NULL OR sales.InvoiceDate <= @ToDate)
GROUP BY
  sales.ID,
  sales.CompanyID,
  sales.InvoiceNumber,
  sales.InvoiceDate,
  sales.Status,
  sales.SubTotal,
  sales.DiscountAmount,
  sales.TaxableAmount,
  sales.TaxAmount,
  sales.TotalAmount,
  customer.Name,
  company.LegalName
ORDER BY sales.InvoiceDate DESC, sales.ID DESC;
""";

        // Absent filter values are sent as DBNull.Value, so the matching "@X IS NULL" test is true
        // and that filter matches every row. SqlQueryRaw binds result columns to properties by
        // name, so renaming an alias in the SQL breaks the mapping.
        var rows = await dbContext.Database.SqlQueryRaw<SalesRegisterRowInternal>(
                sql,
                new DbParameter[]
                {
                    new MySqlParameter("@CompanyId", companyId),
                    new MySqlParameter("@FinancialYearId", financialYearId),
                    new MySqlParameter("@FromDate", (object?)fromDate ?? DBNull.Value),
                    new MySqlParameter("@ToDate", (object?)toDate ?? DBNull.Value),
                    new MySqlParameter("@Status", (object?)status ?? DBNull.Value)
                }
            )
            .ToArrayAsync(cancellationToken);

        // The query does not select a financial year column, so financialYearId comes from the
        // argument, which the WHERE clause already forced every row to match. The other fields are
        // copied from the row.
        return rows.Select(r => new SalesRegisterRowDto(
                companyId: r.CompanyID,
                companyName: r.CompanyName,
                financialYearId: financialYearId,
                salesId: r.SalesID,
                invoiceNumber: r.InvoiceNumber,
                invoiceDate: r.InvoiceDate,
                status: r.Status,
                partyName: r.PartyName,
                subTotal: r.SubTotal,
                itemDiscountAmount: r.ItemDiscountAmount,
                voucherDiscountAmount: r.VoucherDiscountAmount,
                taxableAmount: r.TaxableAmount,
                taxAmount: r.TaxAmount,
                totalAmount: r.TotalAmount))
            .ToList();
    }

    /// <summary>
    /// Purchase counterpart of GetSalesRegisterAsync, with the same filters, ordering and discount
    /// summing; invoices whose supplier is soft-deleted are left out.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        VoucherStatus? status,
        CancellationToken cancellationToken)
    {
        // Same shape as the sales query, using purchase, purchaseitem and supplier; item discounts
        // from non-deleted lines are summed per purchase, and an invoice with no such lines gets
        // 0.
        const string sql = """
SELECT
  purchase.ID AS PurchaseID,
  purchase.CompanyID AS CompanyID,
  purchase.InvoiceNumber,
  purchase.InvoiceDate,
  purchase.Status,
  purchase.SubTotal,
  purchase.DiscountAmount AS VoucherDiscountAmount,
  purchase.TaxableAmount,
  purchase.TaxAmount,
  purchase.TotalAmount,
  IFNULL(SUM(ItemDiscount.DiscountAmount), 0) AS ItemDiscountAmount,
  supplier.Name AS PartyName,
  company.LegalName AS CompanyName
FROM purchase
INNER JOIN supplier ON supplier.ID = purchase.SupplierID
INNER JOIN company ON company.ID = purchase.CompanyID
LEFT JOIN (
  SELECT
    pi.PurchaseID,
    pi.DiscountAmount
  FROM purchaseitem pi
  WHERE pi.IsDeleted = 0
) ItemDiscount ON ItemDiscount.PurchaseID = purchase.ID
WHERE purchase.CompanyID = @CompanyId
  AND purchase.FinancialYearID = @FinancialYearId
  AND purchase.IsDeleted = 0
  AND supplier.IsDeleted = 0
  AND (@Status IS NULL OR purchase.Status = @Status)
  AND (@FromDate IS NULL OR purchase.InvoiceDate >= @FromDate)
  AND (@ToDate IS NULL OR purchase.InvoiceDate <= @ToDate)
GROUP BY
  purchase.ID,
  purchase.CompanyID,
  purchase.InvoiceNumber,
  purchase.InvoiceDate,
  purchase.Status,
  purchase.SubTotal,
  purchase.DiscountAmount,
  purchase.TaxableAmount,
  purchase.TaxAmount,
  purchase.TotalAmount,
  supplier.Name,
  company.LegalName
ORDER BY purchase.InvoiceDate DESC, purchase.ID DESC;
""";

        // Null filters become DBNull.Value so their SQL conditions are turned off; the parameter
        // names must match the placeholders in the SQL above.
        var rows = await dbContext.Database.SqlQueryRaw<PurchaseRegisterRowInternal>(
                sql,
                new DbParameter[]
                {
                    new MySqlParameter("@CompanyId", companyId),
                    new MySqlParameter("@FinancialYearId", financialYearId),
                    new MySqlParameter("@FromDate", (object?)fromDate ?? DBNull.Value),
                    new MySqlParameter("@ToDate", (object?)toDate ?? DBNull.Value),
                    new MySqlParameter("@Status", (object?)status ?? DBNull.Value)
                }
            )
            .ToArrayAsync(cancellationToken);

        // financialYearId comes from the argument because the query does not select it.
        return rows.Select(r => new PurchaseRegisterRowDto(
                companyId: r.CompanyID,
                companyName: r.CompanyName,
                financialYearId: financialYearId,
                purchaseId: r.PurchaseID,
                invoiceNumber: r.InvoiceNumber,
                invoiceDate: r.InvoiceDate,
                status: r.Status,
                partyName: r.PartyName,
                subTotal: r.SubTotal,
                itemDiscountAmount: r.ItemDiscountAmount,
                voucherDiscountAmount: r.VoucherDiscountAmount,
                taxableAmount: r.TaxableAmount,
                taxAmount: r.TaxAmount,
                totalAmount: r.TotalAmount))
            .ToList();
    }

    /// <summary>
    /// Flat target for SqlQueryRaw in GetSalesRegisterAsync; each property name must equal a column
    /// alias in the sales query, and the empty-string defaults apply only until the query fills the
    /// row.
    /// </summary>
    private sealed class SalesRegisterRowInternal
    {
        public long SalesID { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateOnly InvoiceDate { get; set; }
        public VoucherStatus Status { get; set; }
        public decimal SubTotal { get; set; }

        // `sales.DiscountAmount` is treated as voucher-level discount.
        public decimal VoucherDiscountAmount { get; set; }

        /// <summary>
        /// Sum of DiscountAmount over the invoice's non-deleted sales items, kept apart from the
        /// header-level VoucherDiscountAmount; it is 0 when there are no such items.
        /// </summary>
        public decimal ItemDiscountAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string PartyName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public long CompanyID { get; set; }
    }

    /// <summary>
    /// Flat target for SqlQueryRaw in GetPurchaseRegisterAsync, matched to the purchase query's
    /// aliases by name; purchase.DiscountAmount arrives as VoucherDiscountAmount and the summed
    /// line discounts arrive as ItemDiscountAmount.
    /// </summary>
    private sealed class PurchaseRegisterRowInternal
    {
        public long PurchaseID { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateOnly InvoiceDate { get; set; }
        public VoucherStatus Status { get; set; }
        public decimal SubTotal { get; set; }
        public decimal VoucherDiscountAmount { get; set; }
        public decimal ItemDiscountAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string PartyName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public long CompanyID { get; set; }
    }
}
