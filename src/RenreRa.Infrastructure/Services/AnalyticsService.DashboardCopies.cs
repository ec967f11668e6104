/*
 * Builds read-only dashboard analytics for one company: ranked customers and suppliers, top items
 * and categories, item and profitability tables, expense breakdowns and outstanding balances. Most
 * methods narrow a base query by company, by financial year (only when the id is positive) and by
 * optional inclusive date bounds. They load a small projection and then group, sum and rank it in
 * memory. Party outstanding amounts come from the _outstanding service, item summaries from
 * _itemWise, and ledger balances from _vouchers and _bankCashLedgers. The four public
 * profitability methods all hand off to one private routine, which picks its grouping key from a
 * private enum.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Data;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Chooses which key GetProfitabilityAsync groups sales and costs by; Item is also the fallback
    /// branch of both switches there, so any value not matched explicitly is treated as Item.
    /// </summary>
    private enum ProfitabilityGrouping
    {
        Item,
        Customer,
        Invoice,
        Category,
    }

    /// <summary>
    /// Ranks customers by the summed GrandTotal of their non-voided sales invoices and keeps the
    /// first topN. Each kept customer gets an invoice count, total, last invoice date, outstanding
    /// amount and top five items. The per-customer outstanding and item queries run inside the
    /// loop, so the number of database round trips grows with topN.
    /// </summary>
    public async Task<List<CustomerAnalyticsRowDto>> GetCustomerAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        int topN,
        CancellationToken cancellationToken = default)
    {
        var salesQuery = _db.SalesInvoices
            .AsNoTracking()
            .Where(x => x.CompanyId == companyId && !x.IsVoided);

        // A financialYearId of zero or less means no year filter, so the date bounds alone limit
        // the invoices.
        if (financialYearId > 0)
        {
            salesQuery = salesQuery.Where(x => x.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            salesQuery = salesQuery.Where(x => x.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            salesQuery = salesQuery.Where(x => x.InvoiceDate <= toDate.Value);
        }

        // Only three columns are loaded, and grouping happens in memory. The same salesQuery is
        // reused later, unmaterialised, inside the per-customer item join, so both stay under
        // identical filters.
        var grouped = await salesQuery
            .Select(x => new { x.CustomerLedgerId, x.GrandTotal, x.InvoiceDate })
            .ToListAsync(cancellationToken);

        // Sums invoices per customer, for example three invoices of 100, 250 and 50 give
        // InvoiceCount 3 and TotalSales 400. LastInvoiceDate is the latest of their dates.
        var byCustomer = grouped
            .GroupBy(x => x.CustomerLedgerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                InvoiceCount = g.Count(),
                TotalSales = g.Sum(x => x.GrandTotal),
                LastInvoiceDate = g.Max(x => x.InvoiceDate),
            })
            .ToDictionary(x => x.CustomerId);

        // Picks the customers with the highest totals first. A topN of zero or less leaves the
        // list empty, and then no rows are returned.
        var customerIds = byCustomer.Keys
            .OrderByDescending(id => byCustomer[id].TotalSales)
            .Take(topN)
            .ToList();

        // Loads the names for all chosen customers in one query rather than one query per
        // customer.
        var ledgerName = await _db.Ledgers
            .AsNoTracking()
            .Where(l => customerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var rows = new List<CustomerAnalyticsRowDto>();
        foreach (var customerId in customerIds)
        {
            var sales = byCustomer[customerId];

            // Missing bounds widen the outstanding window: no fromDate means from
            // DateOnly.MinValue, and no toDate means up to the local current date. The amounts are
            // then summed across all of the customer's sales invoices.
            var outstandingRows = await _outstanding.GetPartyInvoiceOutstandingAsync(
                companyId,
                fromDate ?? DateOnly.MinValue,
                toDate ?? DateOnly.FromDateTime(DateTime.Today),
                direction: InvoiceDirection.Sales,
                ledgerId: customerId,
                invoiceId: null,
                cancellationToken);
            var outstanding = outstandingRows.Sum(r => r.Outstanding);

            // Joins invoice lines to the already filtered salesQuery, so lines from voided,
            // out-of-year or out-of-range invoices are left out.
            var productLines = await (from line in _db.SalesInvoiceLines.AsNoTracking()
                                      join invoice in salesQuery on line.SalesInvoiceId equals invoice.Id
                                      where invoice.CustomerLedgerId == customerId
                                      select new { Id = line.ItemId, Name = line.ItemName, line.TaxableValue })
                .ToListAsync(cancellationToken);

            // Groups by item id and name together, so one item that appears under two names yields
            // two entries. It keeps the five largest by taxable value, which excludes tax, unlike
            // the GrandTotal used for TotalSales.
            var topProducts = productLines
                .GroupBy(x => new { x.Id, x.Name })
                .Select(g => new TopProductDto(g.Key.Name, g.Sum(x => x.TaxableValue)))
                .OrderByDescending(t => t.Value)
                .Take(5)
                .ToList();

            rows.Add(new CustomerAnalyticsRowDto(
                customerId,
                ledgerName.TryGetValue(customerId, out var name) ? name : $"#{customerId}",
                sales.InvoiceCount,
                sales.TotalSales,
                sales.LastInvoiceDate,
                outstanding,
                topProducts));
        }

        return rows;
    }

    /// <summary>
    /// Mirrors GetCustomerAnalyticsAsync on the purchase side. It ranks suppliers by the summed
    /// GrandTotal of non-voided purchase invoices and takes outstanding amounts in the Purchase
    /// direction.
    /// </summary>
    public async Task<List<SupplierAnalyticsRowDto>> GetSupplierAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        int topN,
        CancellationToken cancellationToken = default)
    {
        var purchaseQuery = _db.PurchaseInvoices
            .AsNoTracking()
            .Where(x => x.CompanyId == companyId && !x.IsVoided);

        if (financialYearId > 0)
        {
            purchaseQuery = purchaseQuery.Where(x => x.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            purchaseQuery = purchaseQuery.Where(x => x.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            purchaseQuery = purchaseQuery.Where(x => x.InvoiceDate <= toDate.Value);
        }

        var grouped = await purchaseQuery
            .Select(x => new { x.SupplierLedgerId, x.GrandTotal, x.InvoiceDate })
            .ToListAsync(cancellationToken);

        // Each supplier's invoices become one entry holding their count, summed GrandTotal and
        // latest invoice date.
        var bySupplier = grouped
            .GroupBy(x => x.SupplierLedgerId)
            .Select(g => new
            {
                SupplierId = g.Key,
                InvoiceCount = g.Count(),
                TotalPurchase = g.Sum(x => x.GrandTotal),
                LastInvoiceDate = g.Max(x => x.InvoiceDate),
            })
            .ToDictionary(x => x.SupplierId);

        var supplierIds = bySupplier.Keys
            .OrderByDescending(id => bySupplier[id].TotalPurchase)
            .Take(topN)
            .ToList();

        var ledgerName = await _db.Ledgers
            .AsNoTracking()
            .Where(l => supplierIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var rows = new List<SupplierAnalyticsRowDto>();
        foreach (var supplierId in supplierIds)
        {
            var p = bySupplier[supplierId];

            // Uses the same date fallbacks as the customer path: DateOnly.MinValue when fromDate
            // is missing and the local current date when toDate is missing.
            var outstandingRows = await _outstanding.GetPartyInvoiceOutstandingAsync(
                companyId,
                fromDate ?? DateOnly.MinValue,
                toDate ?? DateOnly.FromDateTime(DateTime.Today),
                direction: InvoiceDirection.Purchase,
                ledgerId: supplierId,
                invoiceId: null,
                cancellationToken);
            var outstanding = outstandingRows.Sum(r => r.Outstanding);

            // The join to purchaseQuery limits the item lines to this supplier's invoices that
            // passed the company, void, year and date filters.
            var productLines = await (from line in _db.PurchaseInvoiceLines.AsNoTracking()
                                      join invoice in purchaseQuery on line.PurchaseInvoiceId equals invoice.Id
                                      where invoice.SupplierLedgerId == supplierId
                                      select new { Id = line.ItemId, Name = line.ItemName, line.TaxableValue })
                .ToListAsync(cancellationToken);

            var topProducts = productLines
                .GroupBy(x => new { x.Id, x.Name })
                .Select(g => new TopProductDto(g.Key.Name, g.Sum(x => x.TaxableValue)))
                .OrderByDescending(t => t.Value)
                .Take(5)
                .ToList();

            rows.Add(new SupplierAnalyticsRowDto(
                supplierId,
                ledgerName.TryGetValue(supplierId, out var name) ? name : $"#{supplierId}",
                p.InvoiceCount,
                p.TotalPurchase,
                p.LastInvoiceDate,
                outstanding,
                topProducts));
        }

        return rows;
    }

    /// <summary>
    /// Ranks items by summed taxable value. When salesSideForProductMaster is true it reads sales
    /// invoice lines, otherwise purchase invoice lines, but only from invoices that have matching
    /// rows in ItemWiseReportRows under the filters.
    /// </summary>
    public async Task<List<TopProductDto>> GetTopProductsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        bool salesSideForProductMaster,
        int topN,
        CancellationToken cancellationToken = default)
    {
        var reportQuery = _db.ItemWiseReportRows
            .AsNoTracking()
            .Where(row => row.CompanyId == companyId);

        if (financialYearId > 0)
        {
            reportQuery = reportQuery.Where(row => row.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate <= toDate.Value);
        }

        // Loads the report rows as the default line source. They stay in use only when the chosen
        // direction has no invoices, and in that case they cover both directions.
        var lines = await reportQuery
            .Select(row => new { row.ItemId, row.ItemName, row.TaxableValue })
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        if (salesSideForProductMaster)
        {
            // Collects the ids of the distinct sales invoices within the filtered report rows; the
            // invoice lines are then read from SalesInvoiceLines for those ids.
            var invoiceIdsWithSales = await reportQuery
                .Where(row => row.Direction == InvoiceDirection.Sales)
                .Select(row => row.InvoiceId)
                .Distinct()
                .ToListAsync(cancellationToken);

            if (invoiceIdsWithSales.Count > 0)
            {
                lines = await _db.SalesInvoiceLines
                    .AsNoTracking()
                    .Where(row => invoiceIdsWithSales.Contains(row.SalesInvoiceId))
                    .Select(row => new { ItemId = row.ItemId, ItemName = row.ItemName, row.TaxableValue })
                    .ToListAsync(cancellationToken);
            }
        }
        else
        {
            // Same as the sales branch, but with purchase invoice ids taken from report rows
            // marked Purchase.
            var invoiceIdsWithPurchases = await reportQuery
                .Where(row => row.Direction == InvoiceDirection.Purchase)
                .Select(row => row.InvoiceId)
                .Distinct()
                .ToListAsync(cancellationToken);

            if (invoiceIdsWithPurchases.Count > 0)
            {
                lines = await _db.PurchaseInvoiceLines
                    .AsNoTracking()
                    .Where(row => invoiceIdsWithPurchases.Contains(row.PurchaseInvoiceId))
                    .Select(row => new { ItemId = row.ItemId, ItemName = row.ItemName, row.TaxableValue })
                    .ToListAsync(cancellationToken);
            }
        }

        // A null item name becomes "?", so lines without a name still group together under their
        // item id. The result keeps the topN largest by value.
        return lines
            .GroupBy(row => new { row.ItemId, Name = row.ItemName ?? "?" })
            .Select(group => new TopProductDto(group.Key.Name, group.Sum(x => x.TaxableValue)))
            .OrderByDescending(row => row.Value)
            .Take(topN)
            .ToList();
    }

    /// <summary>
    /// Ranks item categories by the summed taxable value of report rows that carry a category,
    /// under the same company, year and date filters. It returns TopProductDto entries whose name
    /// is the category name.
    /// </summary>
    public async Task<List<TopProductDto>> GetTopCategoriesAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        bool salesSideForProductMaster,
        int topN,
        CancellationToken cancellationToken = default)
    {
        // Rows with a null CategoryId are excluded here, so CategoryId!.Value in the projections
        // that follow cannot hit a null.
        var reportQuery = _db.ItemWiseReportRows
            .AsNoTracking()
            .Where(row => row.CompanyId == companyId && row.CategoryId != null);

        if (financialYearId > 0)
        {
            reportQuery = reportQuery.Where(row => row.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate <= toDate.Value);
        }

        // Reads the distinct category ids first, so the name lookup only asks for categories that
        // actually occur.
        var categoryIds = await reportQuery
            .Select(row => row.CategoryId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        var names = await _db.ItemCategories
            .AsNoTracking()
            .Where(row => categoryIds.Contains(row.Id))
            .Select(row => new { row.Id, row.Name })
            .ToDictionaryAsync(row => row.Id, row => row.Name, cancellationToken);

        // Runs the same filtered query a second time to load the values that get summed per
        // category.
        var lines = await reportQuery
            .Select(row => new
            {
                CategoryId = row.CategoryId!.Value,
                row.TaxableValue,
            })
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        return lines
            .GroupBy(row => row.CategoryId)
            .Select(group => new TopProductDto(
                names.GetValueOrDefault(group.Key, "Uncategorized"),
                group.Sum(x => x.TaxableValue)))
            .OrderByDescending(row => row.Value)
            .Take(topN)
            .ToList();
    }

    /// <summary>
    /// Combines the item-wise summary from _itemWise with a count, per item, of distinct invoices
    /// in ItemWiseReportRows. Each summary row becomes one analytics row, and the topN rows with
    /// the highest SalesValue are kept.
    /// </summary>
    public async Task<List<ItemAnalyticsRowDto>> GetItemAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        BalanceType? priceBasis,
        int fastMovingMinTxns,
        int deadStockMinDays,
        int topN,
        DateOnly today,
        CancellationToken cancellationToken = default)
    {
        // The item-wise service expects a nullable year, so a non-positive financialYearId is
        // passed as null.
        var summary = await _itemWise.ComputeSummaryAsync(
            companyId,
            financialYearId > 0 ? financialYearId : null,
            fromDate,
            toDate,
            priceBasis,
            cancellationToken);

        // The transaction count query is filtered by company and dates only, without the financial
        // year filter that the summary receives.
        var txnQuery = _db.ItemWiseReportRows
            .AsNoTracking()
            .Where(row => row.CompanyId == companyId);

        if (fromDate.HasValue)
        {
            txnQuery = txnQuery.Where(row => row.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            txnQuery = txnQuery.Where(row => row.InvoiceDate <= toDate.Value);
        }

        var txnRows = await txnQuery
            .Select(row => new { row.ItemId, row.InvoiceId })
            .ToListAsync(cancellationToken);

        // Counts each invoice once per item, so an item with report rows on invoices 5, 5 and 9
        // gets a count of 2.
        var txnByItem = txnRows
            .GroupBy(row => row.ItemId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.InvoiceId).Distinct().Count());

        // BuildItemAnalyticsRow receives the count map and the fastMovingMinTxns threshold for
        // each summary row.
        return summary.Rows
            .Select(row => BuildItemAnalyticsRow(row, txnByItem, fastMovingMinTxns))
            .OrderByDescending(row => row.SalesValue)
            .Take(topN)
            .ToList();
    }

    /// <summary>
    /// Returns per-item sales, cost of goods and gross profit through the shared routine;
    /// priceBasis is not passed on.
    /// </summary>
    public Task<List<ProfitabilityRowDto>> GetProfitabilityByItemAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        BalanceType? priceBasis,
        CancellationToken cancellationToken = default)
        => GetProfitabilityAsync(
            companyId,
            financialYearId,
            fromDate,
            toDate,
            ProfitabilityGrouping.Item,
            cancellationToken);

    /// <summary>
    /// Groups profitability by the customer ledger; sales without a party ledger are pooled under
    /// key 0 and named "Walk-in".
    /// </summary>
    public Task<List<ProfitabilityRowDto>> GetProfitabilityByCustomerAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        BalanceType? priceBasis,
        CancellationToken cancellationToken = default)
        => GetProfitabilityAsync(
            companyId,
            financialYearId,
            fromDate,
            toDate,
            ProfitabilityGrouping.Customer,
            cancellationToken);

    /// <summary>
    /// Groups profitability by invoice; GetProfitabilityAsync always reads Sales rows, and the
    /// direction parameter is not passed on.
    /// </summary>
    public Task<List<ProfitabilityRowDto>> GetProfitabilityByInvoiceAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        BalanceType? priceBasis,
        InvoiceDirection direction,
        CancellationToken cancellationToken = default)
        => GetProfitabilityAsync(
            companyId,
            financialYearId,
            fromDate,
            toDate,
            ProfitabilityGrouping.Invoice,
            cancellationToken);

    /// <summary>
    /// Groups profitability by category; all rows without a category share key 0 and the name
    /// "Uncategorized".
    /// </summary>
    public Task<List<ProfitabilityRowDto>> GetProfitabilityByCategoryAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        BalanceType? priceBasis,
        CancellationToken cancellationToken = default)
        => GetProfitabilityAsync(
            companyId,
            financialYearId,
            fromDate,
            toDate,
            ProfitabilityGrouping.Category,
            cancellationToken);

    /// <summary>
    /// Computes gross profit from Sales report rows. It sums taxable value per key as sales and
    /// Quantity times UnitCost per key as cost, then derives profit and a margin percentage. Sales
    /// and costs come from two loads of the same query, so every sales key has a matching cost
    /// total.
    /// </summary>
    private async Task<List<ProfitabilityRowDto>> GetProfitabilityAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        ProfitabilityGrouping grouping,
        CancellationToken cancellationToken)
    {
        var reportQuery = _db.ItemWiseReportRows
            .AsNoTracking()
            .Where(row => row.CompanyId == companyId && row.Direction == InvoiceDirection.Sales);

        if (financialYearId > 0)
        {
            reportQuery = reportQuery.Where(row => row.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            reportQuery = reportQuery.Where(row => row.InvoiceDate <= toDate.Value);
        }

        // A missing party ledger becomes customer id 0 named "Walk-in", which pools all such sales
        // into one row.
        var salesRows = await reportQuery
            .Select(row => new
            {
                row.TaxableValue,
                row.ItemId,
                row.ItemName,
                row.CategoryId,
                CustomerId = row.PartyLedgerId ?? 0,
                CustomerName = row.PartyLedgerName ?? "Walk-in",
                row.InvoiceId,
                row.InvoiceNumber,
            })
            .ToListAsync(cancellationToken);

        // Only categories that appear in the loaded sales are looked up, in a single query.
        var categoryIds = salesRows
            .Where(row => row.CategoryId.HasValue)
            .Select(row => row.CategoryId!.Value)
            .Distinct()
            .ToList();

        var categoryNames = await _db.ItemCategories
            .AsNoTracking()
            .Where(row => categoryIds.Contains(row.Id))
            .ToDictionaryAsync(row => row.Id, row => row.Name, cancellationToken);

        // Maps a null id, or an id missing from ItemCategories, to "Uncategorized".
        string CategoryName(long? categoryId)
            => categoryId.HasValue
                ? categoryNames.GetValueOrDefault(categoryId.Value, "Uncategorized")
                : "Uncategorized";

        // Projects each row to a (Key, Name, Value) tuple for the chosen grouping. The switch
        // below must pick the same key for each grouping, or the cost lookup will not line up with
        // the sales.
        var keyedSales = grouping switch
        {
            ProfitabilityGrouping.Customer => salesRows.Select(row => (Key: row.CustomerId, Name: row.CustomerName, Value: row.TaxableValue)),
            ProfitabilityGrouping.Invoice => salesRows.Select(row => (Key: row.InvoiceId, Name: row.InvoiceNumber ?? string.Empty, Value: row.TaxableValue)),
            ProfitabilityGrouping.Category => salesRows.Select(row => (Key: row.CategoryId.GetValueOrDefault(), Name: CategoryName(row.CategoryId), Value: row.TaxableValue)),
            _ => salesRows.Select(row => (Key: row.ItemId, Name: row.ItemName, Value: row.TaxableValue)),
        };

        // Groups by key and name together, so a key seen under two names, such as a renamed item,
        // produces two sales rows.
        var salesByKey = keyedSales
            .GroupBy(row => new { row.Key, row.Name })
            .Select(group => new
            {
                group.Key.Key,
                group.Key.Name,
                SalesValue = group.Sum(x => x.Value),
            })
            .ToList();

        // A missing UnitCost counts as zero, so such lines add sales without any cost. For
        // example, quantity 4 at unit cost 25 adds 100 to cost.
        var costRows = await reportQuery
            .Select(row => new
            {
                Cost = row.Quantity * (row.UnitCost ?? 0m),
                row.ItemId,
                row.CategoryId,
                CustomerId = row.PartyLedgerId ?? 0,
                row.InvoiceId,
            })
            .ToListAsync(cancellationToken);

        var keyedCosts = grouping switch
        {
            ProfitabilityGrouping.Customer => costRows.Select(row => (Key: row.CustomerId, Cost: row.Cost)),
            ProfitabilityGrouping.Invoice => costRows.Select(row => (Key: row.InvoiceId, Cost: row.Cost)),
            ProfitabilityGrouping.Category => costRows.Select(row => (Key: row.CategoryId.GetValueOrDefault(), Cost: row.Cost)),
            _ => costRows.Select(row => (Key: row.ItemId, Cost: row.Cost)),
        };

        // Sums the cost per key. GetValueOrDefault below yields zero for a key that has no cost
        // entry.
        var cogsByKey = keyedCosts
            .GroupBy(row => row.Key)
            .ToDictionary(group => group.Key, group => group.Sum(x => x.Cost));

        return salesByKey
            .Select(sales =>
            {
                // Example: sales 1000 and cost 750 give gross profit 250 and a margin of 250 /
                // 1000 * 100 = 25.00. When sales are zero or negative the margin is null, which
                // avoids a division by zero.
                var cogs = cogsByKey.GetValueOrDefault(sales.Key);
                var gp = sales.SalesValue - cogs;
                return new ProfitabilityRowDto(
                    sales.Key,
                    sales.Name,
                    sales.SalesValue,
                    cogs,
                    gp,
                    sales.SalesValue > 0 ? Math.Round(gp / sales.SalesValue * 100m, 2) : null);
            })
            .OrderByDescending(row => row.GrossProfit)
            .ToList();
    }

    /// <summary>
    /// Totals expense spending per ledger from the debit lines of non-voided vouchers. Ledgers in
    /// an Expense-nature account group, or flagged IsExpenseCategory, are included, and the
    /// Suspense ledger is excluded. Largest amounts come first.
    /// </summary>
    public async Task<List<ExpenseByLedgerDto>> GetExpenseByLedgerAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        var voucherQuery = _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsVoided);

        if (financialYearId > 0)
        {
            voucherQuery = voucherQuery.Where(v => v.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            voucherQuery = voucherQuery.Where(v => v.VoucherDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            voucherQuery = voucherQuery.Where(v => v.VoucherDate <= toDate.Value);
        }

        // The four-way join runs in the database. Only debit lines count as spending, so credit
        // entries such as reversals do not reduce the totals.
        var raw = await (from line in _db.VoucherLines.AsNoTracking()
                         join voucher in voucherQuery on line.VoucherId equals voucher.Id
                         join ledger in _db.Ledgers.AsNoTracking() on line.LedgerId equals ledger.Id
                         join accountGroup in _db.AccountGroups.AsNoTracking()
                             on ledger.AccountGroupId equals accountGroup.Id
                         where line.EntryType == EntryType.Debit
                               && ledger.Id != LedgerCode.Suspense
                               && (accountGroup.Nature == AccountNature.Expense || ledger.IsExpenseCategory)
                         select new
                         {
                             line.Amount,
                             voucher.VoucherDate,
                             LedgerId = ledger.Id,
                             LedgerName = ledger.Name,
                             GroupName = accountGroup.Name,
                         })
            .ToListAsync(cancellationToken);

        // Groups by ledger id, name and account group name, so each ledger appears once with its
        // summed amount.
        return raw
            .GroupBy(row => new { row.LedgerId, row.LedgerName, row.GroupName })
            .Select(group => new ExpenseByLedgerDto(
                group.Key.LedgerId,
                group.Key.LedgerName,
                group.Key.GroupName,
                group.Sum(x => x.Amount)))
            .OrderByDescending(row => row.Amount)
            .ToList();
    }

    /// <summary>
    /// Sums the same expense debit lines as GetExpenseByLedgerAsync, but by calendar month of the
    /// voucher date, in chronological order.
    /// </summary>
    public async Task<List<ExpenseMonthlyTrendDto>> GetExpenseMonthlyTrendAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        var voucherQuery = _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == companyId && !v.IsVoided);

        if (financialYearId > 0)
        {
            voucherQuery = voucherQuery.Where(v => v.FinancialYearId == financialYearId);
        }

        if (fromDate.HasValue)
        {
            voucherQuery = voucherQuery.Where(v => v.VoucherDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            voucherQuery = voucherQuery.Where(v => v.VoucherDate <= toDate.Value);
        }

        var raw = await (from line in _db.VoucherLines.AsNoTracking()
                         join voucher in voucherQuery on line.VoucherId equals voucher.Id
                         join ledger in _db.Ledgers.AsNoTracking() on line.LedgerId equals ledger.Id
                         join accountGroup in _db.AccountGroups.AsNoTracking()
                             on ledger.AccountGroupId equals accountGroup.Id
                         where line.EntryType == EntryType.Debit
                               && ledger.Id != LedgerCode.Suspense
                               && (accountGroup.Nature == AccountNature.Expense || ledger.IsExpenseCategory)
                         select new
                         {
                             line.Amount,
                             voucher.VoucherDate,
                             LedgerId = ledger.Id,
                             LedgerName = ledger.Name,
                             GroupName = accountGroup.Name,
                         })
            .ToListAsync(cancellationToken);

        // The month key is a zero-padded year-month string, so ordinal string order matches
        // calendar order: month "09" sorts before "10", whereas without padding "9" would sort
        // after "10".
        return raw
            .GroupBy(row => $"{row.VoucherDate.Year:D4}-{row.VoucherDate.Month:D2}")
            .Select(group => new ExpenseMonthlyTrendDto(
                group.Key,
                group.Sum(x => x.Amount)))
            .OrderBy(row => row.Month)
            .ToList();
    }

    /// <summary>
    /// Reads ledger closing balances and the company's bank, cash and party ledger map.
    /// </summary>
    public async Task<CashFlowDto> GetCashFlowAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        var balances = await _vouchers.ComputeLedgerClosingBalancesAsync(companyId, cancellationToken);
        var ledgerMap = await _bankCashLedgers.GetMapAsync(companyId, cancellationToken);

        // Bank and OC bank ledger ids are merged into one set, so an id in both lists is counted
        // only once.
        var bankTotalLedgerIds = ledgerMap.BankLedgerIds
            .Concat(ledgerMap.OcBankLedgerIds)
            .ToHashSet();

        var bankTotal = bankTotalLedgerIds.Sum(id =>
            balances.TryGetValue(id, out var balance) ? balance.Closing : 0m);

        var cashOnHand = ledgerMap.OcCashLedgerIds.Sum(id =>
            balances.TryGetValue(id, out var balance) ? balance.Closing : 0m);

        var receivable = ledgerMap.PartyLedgerIds.Sum(id =>
            balances.TryGetValue(id, out var balance)
            && balance.Closing != 0
            && balance.Closing == Math.Abs(balance.Closing)
                ? balance.Closing
                : 0m);

        return new CashFlowDto();
    }

    /// <summary>
    /// Lists the topN parties with the largest positive outstanding on sales invoices. Both dates
    /// are required and toDate must not be earlier than fromDate; otherwise an empty list is
    /// returned.
    /// </summary>
    public async Task<List<PartyClosingBalanceDto>> GetTopOutstandingReceivablesAsync(
        long companyId,
        DateOnly? fromDate,
        DateOnly? toDate,
        int topN,
        CancellationToken cancellationToken = default)
    {
        if (fromDate is null || toDate is null || toDate < fromDate)
        {
            return [];
        }

        // Requests outstanding amounts in all directions and for all parties, then keeps only the
        // Sales rows in memory.
        var raw = await _outstanding.GetPartyInvoiceOutstandingAsync(
            companyId,
            fromDate.Value,
            toDate.Value,
            direction: null,
            ledgerId: null,
            invoiceId: null,
            cancellationToken);

        // Only invoices with a positive outstanding are summed per party, so credit balances on
        // some invoices do not offset dues on others.
        return raw
            .Where(row => row.Outstanding > 0 && row.Direction == InvoiceDirection.Sales)
            .GroupBy(row => new { row.PartyLedgerId, row.PartyName })
            .Select(group => new PartyClosingBalanceDto(
                group.Key.PartyLedgerId,
                group.Key.PartyName,
                Math.Abs(group.Sum(x => x.Outstanding))))
            .OrderByDescending(row => row.ClosingBalance)
            .Take(topN)
            .ToList();
    }

    /// <summary>
    /// Lists the topN suppliers with the largest positive outstanding on purchase invoices. It uses
    /// the same date checks and empty result as the receivables method.
    /// </summary>
    public async Task<List<PartyClosingBalanceDto>> GetTopOutstandingPayablesAsync(
        long companyId,
        DateOnly? fromDate,
        DateOnly? toDate,
        int topN,
        CancellationToken cancellationToken = default)
    {
        if (fromDate is null || toDate is null || toDate < fromDate)
        {
            return [];
        }

        var raw = await _outstanding.GetPartyInvoiceOutstandingAsync(
            companyId,
            fromDate.Value,
            toDate.Value,
            direction: null,
            ledgerId: null,
            invoiceId: null,
            cancellationToken);

        // Only positive Purchase outstanding amounts are kept, grouped per party and ordered from
        // the largest total down.
        return raw
            .Where(row => row.Outstanding > 0 && row.Direction == InvoiceDirection.Purchase)
            .GroupBy(row => new { row.PartyLedgerId, row.PartyName })
            .Select(group => new PartyClosingBalanceDto(
                group.Key.PartyLedgerId,
                group.Key.PartyName,
                Math.Abs(group.Sum(x => x.Outstanding))))
            .OrderByDescending(row => row.ClosingBalance)
            .Take(topN)
            .ToList();
    }
}
