using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class ReportingService : IReportingService
{
    private readonly FinanceDbContext _db;
    private readonly IAccountingReportService _accountingReports;
    private readonly IBankReconciliationService _bankReconciliation;
    private readonly IOutstandingService _outstanding;
    private readonly IValuationService _valuation;

    public ReportingService(
        FinanceDbContext dbContext,
        IAccountingReportService accountingReports,
        IBankReconciliationService bankReconciliation,
        IOutstandingService outstanding,
        IValuationService valuation)
    {
        _db = dbContext;
        _accountingReports = accountingReports;
        _bankReconciliation = bankReconciliation;
        _outstanding = outstanding;
        _valuation = valuation;
    }

    public async Task<IReadOnlyList<DayBookLineDto>> GetDayBookAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        string? voucherTypeCode = null, VoucherStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        var query = from e in _db.VoucherEntries
                    join v in _db.Vouchers on e.VoucherId equals v.Id
                    join vt in _db.VoucherTypes on v.VoucherTypeId equals vt.Id
                    join p in _db.Ledgers on e.LedgerId equals p.Id
                    where e.CompanyId == companyId && e.FinancialYearId == financialYearId
                    select new { e, v, vt, LedgerName = p.Name };

        if (fromDate.HasValue)
            query = query.Where(x => x.e.VoucherDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(x => x.e.VoucherDate <= toDate.Value);
        if (!string.IsNullOrWhiteSpace(voucherTypeCode))
            query = query.Where(x => x.vt.Code == voucherTypeCode);
        if (status.HasValue)
            query = query.Where(x => x.v.Status == status.Value);

        // Entry id is the last sort key so lines within a voucher keep a stable order between
        // runs.
        var rows = await query
            .OrderBy(x => x.e.VoucherDate).ThenBy(x => x.v.Id).ThenBy(x => x.e.Id)
            .ToListAsync(cancellationToken);

        // Creator names are fetched in one query after the rows are loaded; a creator with no
        // Users row gets a null name.
        var userIds = rows.Select(x => x.v.CreatedBy).Distinct().ToList();
        var userNames = await _db.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        return rows.Select(r => new DayBookLineDto(
            r.e.VoucherDate,
            r.e.EntryType,
            r.e.Amount,
            r.e.Narration,
            r.v.Id,
            r.v.VoucherNumber,
            r.v.Narration,
            r.v.Status,
            r.vt.Name,
            r.vt.Code,
            r.LedgerName,
            userNames.GetValueOrDefault(r.v.CreatedBy))).ToList();
    }

    public async Task<BankBookDto> GetBankBookAsync(
        long companyId, long financialYearId, long bankLedgerId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var ledgerReport = await _accountingReports.GetLedgerReportAsync(
            companyId, financialYearId, bankLedgerId, fromDate, toDate, cancellationToken);

        // With no toDate the reconciliation is taken as of today's UTC date, which can differ from
        // the local date near midnight.
        var asOf = toDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var reconciliation = await _bankReconciliation.GetReconciliationReportAsync(
            companyId, financialYearId, bankLedgerId, asOf, cancellationToken);

        return new BankBookDto(ledgerReport, reconciliation.StatementBalance, reconciliation.Difference);
    }

    public async Task<IReadOnlyList<SalesRegisterRowDto>> GetSalesRegisterAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, VoucherStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        var query = _db.SalesInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);

        if (fromDate.HasValue)
            query = query.Where(i => i.InvoiceDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(i => i.InvoiceDate <= toDate.Value);
        if (status.HasValue)
            query = query.Where(i => i.Status == status.Value);

        var invoices = await query
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.InvoiceDate, i.Status,
                i.TaxableTotal, i.CgstTotal, i.SgstTotal, i.IgstTotal, i.GrandTotal,
                i.AmountReceived,
                i.CustomerName, i.CustomerGstin,
            })
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber)
            .ToListAsync(cancellationToken);

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        var allocated = await _db.ReceiptAllocations
            .Where(a => invoiceIds.Contains(a.SalesInvoiceId))
            .GroupBy(a => a.SalesInvoiceId)
            .Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.SalesInvoiceId, x => x.Allocated, cancellationToken);

        // Credit notes with no OriginalInvoiceId are left out here, so they never reduce any
        // single invoice's balance.
        var credited = await _db.CreditNotes
            .Where(c => c.OriginalInvoiceId != null && invoiceIds.Contains(c.OriginalInvoiceId.Value))
            .GroupBy(c => c.OriginalInvoiceId!.Value)
            .Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.TotalAmount) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Credited, cancellationToken);

        return invoices.Select(inv =>
        {
            // Collected amount is the cash taken on the invoice plus all receipt allocations.
            // Balance then also subtracts credit notes raised against the invoice, e.g. 1000 -
            // (200 + 300) - 100 = 400. A row with no allocations or notes gets zero for those
            // parts.
            var alloc = inv.AmountReceived + allocated.GetValueOrDefault(inv.Id);
            var balance = inv.GrandTotal - alloc - credited.GetValueOrDefault(inv.Id);
            return new SalesRegisterRowDto(
                inv.Id, inv.InvoiceNumber, inv.InvoiceDate, inv.Status,
                inv.TaxableTotal, inv.CgstTotal, inv.SgstTotal, inv.IgstTotal, inv.GrandTotal,
                inv.CustomerName, inv.CustomerGstin, alloc, balance);
        }).ToList();
    }

    public async Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, VoucherStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        var query = _db.PurchaseInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);

        if (fromDate.HasValue)
            query = query.Where(i => i.InvoiceDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(i => i.InvoiceDate <= toDate.Value);
        if (status.HasValue)
            query = query.Where(i => i.Status == status.Value);

        var invoices = await query
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.SupplierInvoiceNumber, i.InvoiceDate, i.Status,
                i.TaxableTotal, i.CgstTotal, i.SgstTotal, i.IgstTotal, i.GrandTotal,
                i.AmountPaid,
                i.SupplierName, i.SupplierGstin,
            })
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber)
            .ToListAsync(cancellationToken);

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        var allocated = await _db.PaymentAllocations
            .Where(a => invoiceIds.Contains(a.PurchaseInvoiceId))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.PurchaseInvoiceId, x => x.Allocated, cancellationToken);

        var debited = await _db.DebitNotes
            .Where(d => d.OriginalInvoiceId != null && invoiceIds.Contains(d.OriginalInvoiceId.Value))
            .GroupBy(d => d.OriginalInvoiceId!.Value)
            .Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.TotalAmount) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Debited, cancellationToken);

        return invoices.Select(inv =>
        {
            // Mirror of the sales register: paid on the invoice plus payment allocations, then
            // debit notes against the invoice reduce the balance.
            var alloc = inv.AmountPaid + allocated.GetValueOrDefault(inv.Id);
            var balance = inv.GrandTotal - alloc - debited.GetValueOrDefault(inv.Id);
            return new PurchaseRegisterRowDto(
                inv.Id, inv.InvoiceNumber, inv.SupplierInvoiceNumber, inv.InvoiceDate, inv.Status,
                inv.TaxableTotal, inv.CgstTotal, inv.SgstTotal, inv.IgstTotal, inv.GrandTotal,
                inv.SupplierName, inv.SupplierGstin, alloc, balance);
        }).ToList();
    }

    public async Task<IReadOnlyList<ItemWiseReportRowDto>> GetItemWiseReportAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var items = await _db.Items
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<ItemWiseReportRowDto>(items.Count);
        foreach (var item in items)
        {
            // Closing qty and value come from the valuation service for the item, independent of
            // the date range and the year. The inward and outward totals below are limited to
            // fromDate..toDate in this year.
            var summary = await _valuation.GetValuationSummaryAsync(companyId, item.Id, null, cancellationToken);
            var movement = await _db.StockLedgers
                .Where(r => r.CompanyId == companyId && r.FinancialYearId == financialYearId && r.ItemId == item.Id
                         && (!fromDate.HasValue || r.MovementDate >= fromDate.Value)
                         && (!toDate.HasValue || r.MovementDate <= toDate.Value))
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    InwardQty = g.Sum(r => r.MovementType == StockMovementType.Inward ? r.Qty : 0m),
                    InwardValue = g.Sum(r => r.MovementType == StockMovementType.Inward ? r.Qty * r.Rate : 0m),
                    OutwardQty = g.Sum(r => r.MovementType == StockMovementType.Outward ? r.Qty : 0m),
                    OutwardValue = g.Sum(r => r.MovementType == StockMovementType.Outward ? r.Qty * r.Rate : 0m),
                })
                .FirstOrDefaultAsync(cancellationToken);

            rows.Add(new ItemWiseReportRowDto(
                item.Id, item.Code, item.Name, item.UnitShortName,
                movement?.InwardQty ?? 0m, movement?.InwardValue ?? 0m,
                movement?.OutwardQty ?? 0m, movement?.OutwardValue ?? 0m,
                summary.Qty, summary.Value));
        }

        return rows;
    }

    public async Task<StockValuationReportDto> GetStockValuationReportAsync(
        long companyId, CancellationToken cancellationToken = default)
    {
        var method = await _db.Companies
            .Where(c => c.Id == companyId)
            .Select(c => c.StockValuationMethod)
            .FirstOrDefaultAsync(cancellationToken);

        var items = await _db.Items
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<StockValuationRowDto>();
        foreach (var item in items)
        {
            var summary = await _valuation.GetValuationSummaryAsync(companyId, item.Id, null, cancellationToken);
            // Items whose valuation quantity is exactly zero are dropped; negative quantities are
            // still listed.
            if (summary.Qty != 0)
                rows.Add(new StockValuationRowDto(item.Id, item.Code, item.Name, summary.Qty, summary.Value, summary.AvgRate));
        }

        return new StockValuationReportDto(method, rows);
    }

    public Task<LedgerReportDto> GetCashBookAsync(
        long companyId, long financialYearId, long cashLedgerId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        return _accountingReports.GetLedgerReportAsync(
            companyId, financialYearId, cashLedgerId, fromDate, toDate, cancellationToken);
    }

    public async Task<IReadOnlyList<StockSummaryRowDto>> GetStockSummaryAsync(
        long companyId, CancellationToken cancellationToken = default)
    {
        var items = await _db.Items
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync(cancellationToken);

        var movementSums = await _db.StockLedgers
            .Where(r => r.CompanyId == companyId)
            .GroupBy(r => r.ItemId)
            .Select(g => new
            {
                ItemId = g.Key,
                Net = g.Sum(r =>
                    r.MovementType == StockMovementType.Inward ? r.Qty
                    : r.MovementType == StockMovementType.Outward ? -r.Qty
                    : 0m),
            })
            .ToDictionaryAsync(x => x.ItemId, x => x.Net, cancellationToken);

        return items.Select(i =>
        {
            var qty = movementSums.GetValueOrDefault(i.Id);
            // Stock is valued at the item's last rate, falling back to the standard rate, rather
            // than through the valuation service. The quantity covers all years and all godowns;
            // an item with no movements shows zero.
            var rate = i.LastRate ?? i.StandardRate;
            return new StockSummaryRowDto(i.Id, i.Name, qty, rate, qty * rate);
        }).ToList();
    }

    public async Task<IReadOnlyList<GodownStockRowDto>> GetGodownStockAsync(
        long companyId, CancellationToken cancellationToken = default)
    {
        // Rows with no godown are excluded, so this report can total less than the stock summary.
        var movements = await _db.StockLedgers
            .Where(r => r.CompanyId == companyId && r.GodownId != null)
            .GroupBy(r => new { r.GodownId, r.ItemId })
            .Select(g => new
            {
                g.Key.GodownId,
                g.Key.ItemId,
                Net = g.Sum(r =>
                    r.MovementType == StockMovementType.Inward ? r.Qty
                    : r.MovementType == StockMovementType.Outward ? -r.Qty
                    : 0m),
            })
            .ToListAsync(cancellationToken);

        var godownIds = movements.Select(m => m.GodownId!.Value).Distinct().ToList();
        var itemIds = movements.Select(m => m.ItemId).Distinct().ToList();

        var godownNames = await _db.Godowns
            .Where(g => godownIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);

        var items = await _db.Items
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Code, i.Name, UnitShortName = i.Unit!.ShortName })
            .ToDictionaryAsync(i => i.Id, cancellationToken);

        return movements
            .Select(m => new
            {
                m,
                Item = items[m.ItemId],
                GodownName = godownNames.GetValueOrDefault(m.GodownId!.Value, string.Empty),
            })
            .OrderBy(x => x.GodownName)
            .ThenBy(x => x.Item.Name)
            .Select(x => new GodownStockRowDto(
                x.m.GodownId!.Value, x.GodownName,
                x.Item.Id, x.Item.Code, x.Item.Name, x.Item.UnitShortName, x.m.Net))
            .ToList();
    }

    public async Task<StockLedgerReportDto> GetStockLedgerReportAsync(
        long companyId, long itemId, long? godownId = null,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var allRows = await _db.StockLedgers
            .Where(r => r.CompanyId == companyId && r.ItemId == itemId)
            .OrderBy(r => r.MovementDate)
            .ThenBy(r => r.Id)
            .ToListAsync(cancellationToken);

        var godownIds = allRows.Where(r => r.GodownId != null).Select(r => r.GodownId!.Value).Distinct().ToList();
        var godownNames = await _db.Godowns
            .Where(g => godownIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);

        // Rows with no godown return null, and an id with no Godowns row also returns null.
        string? GodownName(long? id) => id == null ? null : godownNames.GetValueOrDefault(id.Value);

        var item = await _db.Items
            .Where(i => i.Id == itemId)
            .Select(i => new { i.Name, i.OpeningStockQty, i.OpeningStockValue })
            .FirstOrDefaultAsync(cancellationToken);

        // The running totals start from the item's own opening stock, but the reported
        // openingQty/openingValue start at zero and hold only pre-period movements. So the first
        // line's running quantity is item opening plus pre-period movements plus the line's qty
        // only when fromDate is null.
        decimal runningQty = item?.OpeningStockQty ?? 0m;
        decimal runningValue = item?.OpeningStockValue ?? 0m;
        decimal openingQty = 0m;
        decimal openingValue = 0m;
        var lines = new List<StockLedgerLineDto>();

        foreach (var row in allRows)
        {
            // Signed quantity: inward adds, outward subtracts, any other movement type counts as
            // zero. Value is signed qty times the row's own Rate, e.g. an outward 5 at 12.50 gives
            // -62.50.
            var qty = row.MovementType == StockMovementType.Inward ? row.Qty
                    : row.MovementType == StockMovementType.Outward ? -row.Qty
                    : 0m;

            // Rows flagged as carry-in adjustments are never folded into the opening figures, even
            // when dated before fromDate, so they stay visible as lines. The match needs
            // ReferenceType exactly "Adjustment" and "Carry-in" anywhere in Notes, ignoring case.
            var isCarryIn = row.ReferenceType == "Adjustment"
                && row.Notes != null
                && row.Notes.Contains("Carry-in", StringComparison.OrdinalIgnoreCase);

            // Movements before fromDate go into openingQty/openingValue and are not listed. This
            // test runs before the godown filter, so the opening figures cover every godown even
            // when godownId is given.
            if (fromDate.HasValue && row.MovementDate < fromDate.Value && !isCarryIn)
            {
                openingQty += qty;
                openingValue += qty * row.Rate;
                continue;
            }

            // Rows are sorted by MovementDate, so the first row past toDate ends the loop; nothing
            // later can fall inside the range.
            if (toDate.HasValue && row.MovementDate > toDate.Value)
                break;

            if (godownId != null && row.GodownId != godownId)
                continue;

            runningQty += qty;
            runningValue += qty * row.Rate;

            lines.Add(new StockLedgerLineDto(
                row.MovementDate, row.ReferenceType, row.ReferenceNo,
                row.GodownId, GodownName(row.GodownId),
                row.MovementType, row.Qty, row.Rate,
                qty, qty * row.Rate, runningQty, runningValue));
        }

        return new StockLedgerReportDto(itemId, item?.Name ?? string.Empty, openingQty, openingValue, lines);
    }

    public async Task<IReadOnlyList<CostCentreReportRowDto>> GetCostCentreReportAsync(
        long companyId, long financialYearId,
        CancellationToken cancellationToken = default)
    {
        var costCentres = await _db.CostCentres
            .Where(c => c.CompanyId == companyId && c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<CostCentreReportRowDto>(costCentres.Count);
        foreach (var cc in costCentres)
        {
            // This query is run twice per cost centre, once per entry type. The ledger join only
            // drops entries whose ledger row is missing.
            var entries = from e in _db.VoucherEntries
                          join l in _db.Ledgers on e.LedgerId equals l.Id
                          where e.CompanyId == companyId && e.FinancialYearId == financialYearId && e.CostCentreId == cc.Id
                          select new { e, l };

            var totalDebit = await entries
                .Where(x => x.e.EntryType == EntryType.Debit)
                .SumAsync(x => x.e.Amount, cancellationToken);
            var totalCredit = await entries
                .Where(x => x.e.EntryType == EntryType.Credit)
                .SumAsync(x => x.e.Amount, cancellationToken);
            rows.Add(new CostCentreReportRowDto(cc.Id, cc.Name, totalDebit, totalCredit, totalDebit - totalCredit));
        }

        return rows;
    }

    public async Task<IReadOnlyList<DiagnosticProblemDto>> GetFinancialDiagnosticsAsync(
        long companyId, long financialYearId, DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        var problems = new List<DiagnosticProblemDto>();

        // A voucher is out of balance when its debits minus credits is not exactly zero, with no
        // rounding. The grouping is by voucher id, so only entries dated on or before asOfDate
        // take part.
        var outOfBalanceVoucherNumbers = await _db.VoucherEntries
            .Where(e => e.CompanyId == companyId && e.FinancialYearId == financialYearId && e.VoucherDate <= asOfDate)
            .GroupBy(e => e.VoucherId)
            .Where(g => g.Sum(x => x.EntryType == EntryType.Debit ? x.Amount : -x.Amount) != 0m)
            .Select(g => g.Key)
            .ToListAsync(cancellationToken);

        if (outOfBalanceVoucherNumbers.Count > 0)
        {
            var numbers = await _db.Vouchers
                .Where(v => outOfBalanceVoucherNumbers.Contains(v.Id))
                .Select(v => v.VoucherNumber)
                .ToListAsync(cancellationToken);

            problems.Add(new DiagnosticProblemDto(
                DiagnosticSeverity.Error,
                $"{outOfBalanceVoucherNumbers.Count} voucher(s) not in balance",
                string.Join(", ", numbers)));
        }

        // Negative stock is checked per item and godown across all years. Movements with no godown
        // are left out entirely.
        var negativeStock = await _db.StockLedgers
            .Where(r => r.CompanyId == companyId && r.GodownId != null)
            .GroupBy(r => new { r.ItemId, r.GodownId })
            .Select(g => new
            {
                g.Key.ItemId,
                g.Key.GodownId,
                Net = g.Sum(r =>
                    r.MovementType == StockMovementType.Inward ? r.Qty
                    : r.MovementType == StockMovementType.Outward ? -r.Qty
                    : 0m),
            })
            .Where(x => x.Net < 0)
            .ToListAsync(cancellationToken);

        if (negativeStock.Count > 0)
        {
            var godownNames = await _db.Godowns
                .Where(g => negativeStock.Select(x => x.GodownId!.Value).Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);

            var itemNames = await _db.Items
                .Where(i => negativeStock.Select(x => x.ItemId).Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => i.Name, cancellationToken);

            var details = negativeStock.Select(x =>
                $"{godownNames.GetValueOrDefault(x.GodownId!.Value) ?? "?"} / {itemNames.GetValueOrDefault(x.ItemId) ?? "?"}: {x.Net}");

            problems.Add(new DiagnosticProblemDto(
                DiagnosticSeverity.Warning,
                $"{negativeStock.Count} item(s) with negative stock",
                string.Join(", ", details)));
        }

        // DateOnly.MaxValue asks for every outstanding item regardless of date, and companyId is
        // the only filter passed, so asOfDate and the financial year play no part in this check.
        // Only the flagged ones are reported, and at most 10 voucher numbers are listed, while the
        // count covers all of them.
        var unmatchedRecon = await _bankReconciliation.GetOutstandingInstrumentsAsync(companyId, DateOnly.MaxValue, cancellationToken);
        var flaggedRecon = unmatchedRecon.Where(x => x.Flagged).Concat(
            (await _bankReconciliation.GetOutstandingDepositsAsync(companyId, DateOnly.MaxValue, cancellationToken)).Where(x => x.Flagged)).ToList();

        if (flaggedRecon.Count > 0)
        {
            problems.Add(new DiagnosticProblemDto(
                DiagnosticSeverity.Warning,
                $"{flaggedRecon.Count} outstanding bank instrument(s) flagged as stale/suspicious",
                string.Join(", ", flaggedRecon.Take(10).Select(x => x.VoucherNumber))));
        }

        // Counts invoices whose balance, rounded to 2 places, is not zero. Cancelled invoices are
        // excluded, and sub-paisa residues below half a unit in the second decimal don't count.
        var billwiseMismatchCount = await _db.SalesInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId && i.InvoiceDate <= asOfDate
                     && i.Status != VoucherStatus.Cancelled)
            .CountAsync(i =>
                Math.Round(
                    i.GrandTotal
                    - i.AmountReceived
                    - (i.ReceiptAllocations != null ? i.ReceiptAllocations.Sum(a => a.AllocatedAmount) : 0m)
                    - (i.CreditNotes != null ? i.CreditNotes.Sum(c => c.TotalAmount) : 0m),
                    2) != 0m,
                cancellationToken);

        if (billwiseMismatchCount > 0)
        {
            problems.Add(new DiagnosticProblemDto(
                DiagnosticSeverity.Warning,
                $"{billwiseMismatchCount} sales invoice(s) where outstanding doesn't reconcile with allocations",
                "run AR reconciliation"));
        }

        return problems;
    }
}
