using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    private readonly FinanceDbContext _dbContext;
    private readonly IAccountingReportService _accountingReports;

    public OutstandingService(FinanceDbContext dbContext, IAccountingReportService accountingReports)
    {
        _dbContext = dbContext;
        _accountingReports = accountingReports;
    }

    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListCustomerOutstandingAsync(
        long companyId, long financialYearId, long? customerId = null, bool includeSettled = false,
        DateOnly? asOfDate = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.SalesInvoices
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId && v.IsActive);
        if (customerId.HasValue) query = query.Where(v => v.PartyId == customerId.Value);
        // This pre-filter looks only at AmountReceived. Invoices settled through allocations or
        // credit notes still pass it and come back with zero or negative outstanding.
        if (!includeSettled) query = query.Where(v => v.AmountReceived < v.GrandTotal);

        var invoices = await query
            .Select(v => new { v.Id, PartyName = v.Party != null ? v.Party.Name : (v.PartyName ?? "Unknown"), v.InvoiceDate, v.DueDate, v.GrandTotal, v.AmountReceived, v.PartyId, v.InvoiceNumber })
            .OrderByDescending(x => x.InvoiceDate).ToListAsync(cancellationToken);
        var invoiceIds = invoices.Select(v => v.Id).ToList();

        // Settle-once guard: count only reversible allocations (allocations against
        // unposted receipts already cleared their invoice's AmountReceived directly).
        var allocated = invoiceIds.Count == 0 ? [] : (await _dbContext.ReceiptAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.SalesInvoice
                && invoiceIds.Contains(a.SalesInvoiceId)
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Receipt
                    && p.Id == a.ReceiptId && p.Status == PaymentReceiptStatus.Posted)
                || (_dbContext.CashReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashReceipt" && v.ReferenceId == a.ReceiptId))
                || (_dbContext.BankReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankReceipt" && v.ReferenceId == a.ReceiptId))))
            .GroupBy(a => a.SalesInvoiceId).Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.SalesInvoiceId, x => x.Allocated);
        // Credit notes are summed by the invoice they name. Notes without an original invoice
        // reduce no invoice here. The empty-list short-circuit avoids a query with an empty IN
        // list.
        var credited = invoiceIds.Count == 0 ? [] : (await _dbContext.SalesCreditNotes.AsNoTracking()
            .Where(c => c.OriginalInvoiceId != null && invoiceIds.Contains(c.OriginalInvoiceId.Value))
            .GroupBy(c => c.OriginalInvoiceId!.Value).Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.GrandTotal) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.OriginalInvoiceId, x => x.Credited);

        var today = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        return invoices.Select(x =>
        {
            // Outstanding is the grand total less the invoice's own AmountReceived, less the
            // counted allocations, less credit notes raised against it. For example, 1000 − 200 −
            // 300 − 100 leaves 400. Over-settlement can make it negative, and it is not clamped
            // here.
            var out_ = x.GrandTotal - x.AmountReceived - allocated.GetValueOrDefault(x.Id) - credited.GetValueOrDefault(x.Id);
            // With an as-of date, days are counted directly from the due date, or the invoice date
            // when there is no due date. Only invoices with more than half a paisa outstanding get
            // a day count; the rest get null. Without an as-of date, DueDater decides.
            int? days = asOfDate.HasValue
                ? (out_ > 0.005m ? (asOfDate.Value.DayNumber - (x.DueDate ?? x.InvoiceDate).DayNumber) : null)
                : DueDater.DaysOverdue(out_, x.DueDate ?? x.InvoiceDate, today);
            return new PartyInvoiceOutstandingDto(InvoiceDocumentType.SalesInvoice, x.Id, x.InvoiceNumber, x.PartyName,
                x.PartyId, x.InvoiceDate, x.DueDate ?? x.InvoiceDate, x.GrandTotal, x.AmountReceived,
                allocated.GetValueOrDefault(x.Id), credited.GetValueOrDefault(x.Id), out_,
                DueDater.Display(out_, days), days);
        }).ToList();
    }

    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListSupplierOutstandingAsync(
        long companyId, long financialYearId, long? supplierId = null, bool includeSettled = false,
        DateOnly? asOfDate = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.PurchaseInvoices
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId && v.IsActive);
        if (supplierId.HasValue) query = query.Where(v => v.PartyId == supplierId.Value);
        // This pre-filter compares only AmountPaid with the grand total. Allocations and debit
        // notes are subtracted later, so rows at zero or below can still be returned.
        if (!includeSettled) query = query.Where(v => v.AmountPaid < v.GrandTotal);

        var invoices = await query
            .Select(v => new { v.Id, PartyName = v.Party != null ? v.Party.Name : (v.PartyName ?? "Unknown"), v.InvoiceDate, v.DueDate, v.GrandTotal, v.AmountPaid, v.PartyId, v.InvoiceNumber })
            .OrderByDescending(x => x.InvoiceDate).ToListAsync(cancellationToken);
        var invoiceIds = invoices.Select(v => v.Id).ToList();

        // Settle-once guard: count only reversible allocations (allocations against
        // unposted payments already cleared their invoice's AmountPaid directly).
        var allocated = invoiceIds.Count == 0 ? [] : (await _dbContext.PaymentAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.PurchaseInvoice
                && invoiceIds.Contains(a.PurchaseInvoiceId)
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Payment
                    && p.Id == a.PaymentId && p.Status == PaymentReceiptStatus.Posted)
                || (_dbContext.CashPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashPayment" && v.ReferenceId == a.PaymentId))
                || (_dbContext.BankPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankPayment" && v.ReferenceId == a.PaymentId))))
            .GroupBy(a => a.PurchaseInvoiceId).Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.PurchaseInvoiceId, x => x.Allocated);
        // Debit notes are matched through OriginalInvoiceId. Unlinked notes are ignored, and
        // nothing is queried when there are no invoices.
        var debited = invoiceIds.Count == 0 ? [] : (await _dbContext.PurchaseDebitNotes.AsNoTracking()
            .Where(d => d.OriginalInvoiceId != null && invoiceIds.Contains(d.OriginalInvoiceId.Value))
            .GroupBy(d => d.OriginalInvoiceId!.Value).Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.GrandTotal) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.OriginalInvoiceId, x => x.Debited);

        var today = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        return invoices.Select(x =>
        {
            // Outstanding is the grand total less AmountPaid, less the counted allocations, less
            // debit notes raised against it. For example, 1000 − 0 − 600 − 50 leaves 350. A
            // negative result is passed through unchanged.
            var out_ = x.GrandTotal - x.AmountPaid - allocated.GetValueOrDefault(x.Id) - debited.GetValueOrDefault(x.Id);
            // With an as-of date, days are counted from the due date, or the invoice date, to that
            // date, and only while more than 0.005 is outstanding. Null then means settled, not
            // current.
            int? days = asOfDate.HasValue
                ? (out_ > 0.005m ? (asOfDate.Value.DayNumber - (x.DueDate ?? x.InvoiceDate).DayNumber) : null)
                : DueDater.DaysOverdue(out_, x.DueDate ?? x.InvoiceDate, today);
            return new PartyInvoiceOutstandingDto(InvoiceDocumentType.PurchaseInvoice, x.Id, x.InvoiceNumber, x.PartyName,
                x.PartyId, x.InvoiceDate, x.DueDate ?? x.InvoiceDate, x.GrandTotal, x.AmountPaid,
                allocated.GetValueOrDefault(x.Id), debited.GetValueOrDefault(x.Id), out_,
                DueDater.Display(out_, days), days);
        }).ToList();
    }

    public async Task<InvoiceOutstandingDto> GetInvoiceOutstandingAsync(long salesInvoiceId, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when the id does not exist, so callers get an exception rather than a
        // zero balance.
        var invoice = await _dbContext.SalesInvoices.AsNoTracking().Where(x => x.Id == salesInvoiceId).Select(x => new { x.CompanyId, x.UsesBillWise, x.AccountId, x.GrandTotal, x.AmountReceived, x.InvoiceNumber }).FirstAsync(cancellationToken);
        // This uses the same posted-only rule as the list queries, so the single-invoice figure
        // matches the customer outstanding list for the same invoice. The nullable cast lets an
        // empty set sum to 0 instead of throwing.
        var allocated = await _dbContext.ReceiptAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.SalesInvoice && a.SalesInvoiceId == salesInvoiceId
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Receipt && p.Id == a.ReceiptId && p.Status == PaymentReceiptStatus.Posted)
                    || (_dbContext.CashReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashReceipt" && v.ReferenceId == a.ReceiptId))
                    || (_dbContext.BankReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankReceipt" && v.ReferenceId == a.ReceiptId))))
            .SumAsync(a => (decimal?)a.Amount, cancellationToken) ?? 0m;
        var credited = await _dbContext.SalesCreditNotes.Where(x => x.OriginalInvoiceId == salesInvoiceId).AsNoTracking().SumAsync(x => (decimal?)x.GrandTotal, cancellationToken) ?? 0m;
        return new InvoiceOutstandingDto(salesInvoiceId, invoice.InvoiceNumber, invoice.GrandTotal, invoice.AmountReceived, allocated, credited, invoice.GrandTotal - invoice.AmountReceived - allocated - credited, invoice.UsesBillWise);
    }

    public async Task<PurchaseInvoiceOutstandingDto> GetPurchaseInvoiceOutstandingAsync(long purchaseInvoiceId, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws for an unknown purchase invoice id.
        var invoice = await _dbContext.PurchaseInvoices.AsNoTracking().Where(x => x.Id == purchaseInvoiceId).Select(x => new { x.CompanyId, x.UsesBillWise, x.AccountId, x.GrandTotal, x.AmountPaid, x.InvoiceNumber }).FirstAsync(cancellationToken);
        // This applies the same posted-or-vouchered filter as the supplier list. The nullable cast
        // turns "no allocations" into 0.
        var allocated = await _dbContext.PaymentAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.PurchaseInvoice && a.PurchaseInvoiceId == purchaseInvoiceId
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Payment && p.Id == a.PaymentId && p.Status == PaymentReceiptStatus.Posted)
                    || (_dbContext.CashPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashPayment" && v.ReferenceId == a.PaymentId))
                    || (_dbContext.BankPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankPayment" && v.ReferenceId == a.PaymentId))))
            .SumAsync(a => (decimal?)a.Amount, cancellationToken) ?? 0m;
        var debited = await _dbContext.PurchaseDebitNotes.Where(x => x.OriginalInvoiceId == purchaseInvoiceId).AsNoTracking().SumAsync(x => (decimal?)x.GrandTotal, cancellationToken) ?? 0m;
        return new PurchaseInvoiceOutstandingDto(purchaseInvoiceId, invoice.InvoiceNumber, invoice.GrandTotal, invoice.AmountPaid, allocated, debited, invoice.GrandTotal - invoice.AmountPaid - allocated - debited, invoice.UsesBillWise);
    }

    /// <summary>
    /// Throws when the customer's existing outstanding plus the new amount would exceed the limit.
    /// For example, with a limit of 5000, 4200 already owed and a new 1000 invoice, the total is
    /// 5200 and the call throws.
    /// </summary>
    public async Task EnsureWithinCreditLimitAsync(long companyId, long customerLedgerId, decimal newInvoiceAmount, CancellationToken cancellationToken = default)
    {
        var customer = await _dbContext.Ledgers.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == customerLedgerId && l.CompanyId == companyId && l.Type == LedgerType.Customer, cancellationToken)
            ?? throw new KeyNotFoundException("Customer not found.");
        // A limit of zero or less means no limit is enforced, so the check returns without
        // querying invoices.
        if (customer.CreditLimit <= 0) return;

        // Unlike the list methods, this spans every financial year of the company, because credit
        // exposure does not reset at year end.
        var ids = await _dbContext.SalesInvoices.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.PartyId == customerLedgerId && v.IsActive)
            .Select(v => new { v.Id, v.GrandTotal, v.AmountReceived })
            .ToListAsync(cancellationToken);
        var invoiceIds = ids.Select(v => v.Id).ToList();
        // Settle-once guard — see ListCustomerOutstandingAsync.
        var allocated = invoiceIds.Count == 0 ? [] : (await _dbContext.ReceiptAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.SalesInvoice
                && invoiceIds.Contains(a.SalesInvoiceId)
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Receipt
                    && p.Id == a.ReceiptId && p.Status == PaymentReceiptStatus.Posted)
                || (_dbContext.CashReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashReceipt" && v.ReferenceId == a.ReceiptId))
                || (_dbContext.BankReceipts.Any(r => r.Id == a.ReceiptId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankReceipt" && v.ReferenceId == a.ReceiptId))))
            .GroupBy(a => a.SalesInvoiceId)
            .Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.SalesInvoiceId, x => x.Allocated);
        var credited = invoiceIds.Count == 0 ? [] : (await _dbContext.SalesCreditNotes.AsNoTracking()
            .Where(c => c.OriginalInvoiceId != null && invoiceIds.Contains(c.OriginalInvoiceId.Value))
            .GroupBy(c => c.OriginalInvoiceId!.Value)
            .Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.GrandTotal) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.OriginalInvoiceId, x => x.Credited);
        // Per-invoice balances are summed without clamping. An over-settled invoice therefore
        // lowers the total and can offset other debts.
        var outstanding = ids.Sum(x => x.GrandTotal - x.AmountReceived - allocated.GetValueOrDefault(x.Id) - credited.GetValueOrDefault(x.Id)) + newInvoiceAmount;
        if (outstanding > customer.CreditLimit)
            throw new InvalidOperationException($"Credit limit of {customer.CreditLimit:0.00} would be exceeded. Current outstanding: {outstanding - newInvoiceAmount:0.00}.");
    }

    public async Task<IReadOnlyList<OutstandingReconciliationRowDto>> GetOutstandingReconciliationAsync(
        long companyId, long financialYearId, LedgerType partyType, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var isCustomer = partyType == LedgerType.Customer;
        // Party lines are grouped per ledger and voucher. Net is debit minus credit for customers
        // and credit minus debit for suppliers, so an amount owed is positive on both sides.
        var lines = await _dbContext.VoucherLedgerLines.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.FinancialYearId == financialYearId
                && l.Ledger != null && l.Ledger.Type == partyType && l.VoucherVoucherDate <= asOfDate)
            .GroupBy(l => new { l.LedgerId, l.Ledger!.Name, l.VoucherId })
            .Select(g => new
            {
                g.Key.LedgerId,
                g.Key.Name,
                g.Key.VoucherId,
                Net = isCustomer ? g.Sum(x => x.Debit - x.Credit) : g.Sum(x => x.Credit - x.Debit),
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToListAsync(cancellationToken);
        var sales = await _dbContext.SalesInvoices.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId)
            .Select(v => new { v.Id, PartyName = v.Party != null ? v.Party.Name : (v.PartyName ?? ""), v.PartyId, v.InvoiceDate, DueDate = v.DueDate ?? v.InvoiceDate, Amount = v.GrandTotal, v.InvoiceNumber })
            .ToListAsync(cancellationToken);
        var purchases = await _dbContext.PurchaseInvoices.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId)
            .Select(v => new { v.Id, PartyName = v.Party != null ? v.Party.Name : (v.PartyName ?? ""), v.PartyId, v.InvoiceDate, DueDate = v.DueDate ?? v.InvoiceDate, Amount = v.GrandTotal, v.InvoiceNumber })
            .ToListAsync(cancellationToken);
        var invoices = isCustomer ? sales : purchases;
        var source = lines
            .Select(l => new { l.LedgerId, l.Name, l.VoucherId, l.Net, l.Debit, l.Credit })
            .ToList();
        // Invoice details are looked up by voucher id, using the invoice's Id as the key. Vouchers
        // with no match get a synthetic number and fall back to the as-of date.
        var voucherMap = invoices.Where(v => v.Id > 0).Distinct().ToDictionary(v => v.Id, v => v);
        var result = source.Select(x => {
            voucherMap.TryGetValue(x.VoucherId, out var doc);
            var documentType = isCustomer ? InvoiceDocumentType.SalesInvoice : InvoiceDocumentType.PurchaseInvoice;
            var number = doc == null ? $"VCH-{x.VoucherId}" : doc.InvoiceNumber;
            return new OutstandingReconciliationRowDto(x.LedgerId, x.Name, number, x.VoucherId, doc?.InvoiceDate ?? asOfDate, doc?.DueDate ?? doc?.InvoiceDate ?? asOfDate, x.Net, x.Debit, x.Credit, doc != null, doc?.Id, documentType);
        }).Where(x => Math.Abs(x.Net) >= 0.01m).OrderBy(x => x.PartyName).ThenByDescending(x => x.DocumentDate).ToList();
        return result;
    }


    public async Task<AgeingReportDto> GetCustomerAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var buckets = await GetAgeingBucketsAsync(companyId, cancellationToken);
        // The as-of date is passed so that days overdue are measured to that date. Invoices
        // already marked fully received are still excluded by the default filter.
        var rows = await ListCustomerOutstandingAsync(companyId, financialYearId, asOfDate: asOfDate, cancellationToken: cancellationToken);
        return BuildAgeingReport(rows, buckets);
    }

    public async Task<AgeingReportDto> GetSupplierAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var buckets = await GetAgeingBucketsAsync(companyId, cancellationToken);
        var rows = await ListSupplierOutstandingAsync(companyId, financialYearId, asOfDate: asOfDate, cancellationToken: cancellationToken);
        return BuildAgeingReport(rows, buckets);
    }

    public Task<LedgerReportDto> GetCustomerStatementAsync(long companyId, long financialYearId, long customerLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
        => _accountingReports.GetLedgerReportAsync(companyId, financialYearId, customerLedgerId, fromDate, toDate, cancellationToken);

    public Task<LedgerReportDto> GetSupplierStatementAsync(long companyId, long financialYearId, long supplierLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
        => _accountingReports.GetLedgerReportAsync(companyId, financialYearId, supplierLedgerId, fromDate, toDate, cancellationToken);

    public async Task<OutstandingDashboardDto> GetCollectionDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        // No as-of date is given, so DueDater computes the days against today's UTC date.
        var rows = await ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        return Summarize(rows);
    }

    public async Task<OutstandingDashboardDto> GetPaymentDueDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        var rows = await ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        return Summarize(rows);
    }

    /// <summary>Group pending purchase bills by supplier for a bulk "Pay" run.</summary>
    public async Task<IReadOnlyList<BulkPaymentBeneficiaryDto>> GetBulkPaymentBeneficiariesAsync(
        long companyId, IReadOnlyList<long> purchaseInvoiceIds, CancellationToken cancellationToken = default)
    {
        // An empty selection returns at once, with no query.
        if (purchaseInvoiceIds.Count == 0) return [];
        var invoices = await _dbContext.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && purchaseInvoiceIds.Contains(i.Id) && i.IsActive)
            .Select(i => new { i.Id, i.GrandTotal, i.AmountPaid, i.PartyId,
                SupplierName = i.Party != null ? i.Party.Name : (i.PartyName ?? ""),
                AccountNumber = i.Party != null ? (i.Party.BankAccountNumber ?? "") : "",
                Ifsc = i.Party != null ? (i.Party.BankIfsc ?? "") : "",
                BankName = i.Party != null ? (i.Party.BankName ?? "") : "" })
            .ToListAsync(cancellationToken);
        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // Settle-once guard: count only reversible allocations (allocations against
        // unposted payments already cleared their invoice's AmountPaid directly).
        var allocated = (await _dbContext.PaymentAllocations.AsNoTracking()
            .Where(a => a.DocumentType == InvoiceDocumentType.PurchaseInvoice && invoiceIds.Contains(a.PurchaseInvoiceId)
                && (_dbContext.PartyPayments.Any(p => p.ReceiptType == PaymentReceiptKind.Payment && p.Id == a.PaymentId && p.Status == PaymentReceiptStatus.Posted)
                    || (_dbContext.CashPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "CashPayment" && v.ReferenceId == a.PaymentId))
                    || (_dbContext.BankPayments.Any(p => p.Id == a.PaymentId) && _dbContext.VoucherEntries.Any(v => v.ReferenceType == "BankPayment" && v.ReferenceId == a.PaymentId))))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.Amount) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.PurchaseInvoiceId, x => x.Allocated);
        var debited = (await _dbContext.PurchaseDebitNotes.AsNoTracking()
            .Where(d => d.OriginalInvoiceId != null && invoiceIds.Contains(d.OriginalInvoiceId.Value))
            .GroupBy(d => d.OriginalInvoiceId!.Value)
            .Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.GrandTotal) })
            .ToListAsync(cancellationToken)).ToDictionary(x => x.OriginalInvoiceId, x => x.Debited);

        var bySupplier = new Dictionary<long, (string Name, string AccountNumber, string Ifsc, string BankName, decimal Amount)>();
        foreach (var i in invoices)
        {
            var outstanding = i.GrandTotal - i.AmountPaid - allocated.GetValueOrDefault(i.Id) - debited.GetValueOrDefault(i.Id);
            // Settled or over-settled bills contribute zero, so a credit on one bill never reduces
            // what is paid to the same supplier on another.
            var due = outstanding > 0.005m ? outstanding : 0m;
            var current = bySupplier.TryGetValue(i.PartyId, out var b) ? b.Amount : 0m;
            // Supplier details are overwritten from each invoice in turn. Only the amount
            // accumulates, and the last invoice's bank details are kept.
            bySupplier[i.PartyId] = (i.SupplierName, i.AccountNumber, i.Ifsc, i.BankName, current + due);
        }

        return bySupplier
            .Select(kv => new BulkPaymentBeneficiaryDto(
                kv.Key,
                kv.Value.Name,
                kv.Value.AccountNumber,
                kv.Value.Ifsc,
                kv.Value.BankName,
                kv.Value.Amount,
                string.IsNullOrWhiteSpace(kv.Value.AccountNumber) || string.IsNullOrWhiteSpace(kv.Value.Ifsc)))
            .ToList();
    }

    /// <summary>
    /// These are the upper day limits of each overdue band, in ascending order. They yield the
    /// bands Current, 1-30, 31-60, 61-90, 91-180, 181-365 and 366+.
    /// </summary>
    private static readonly int[] DefaultAgeingBuckets = [30, 60, 90, 180, 365];

    private async Task<int[]> GetAgeingBucketsAsync(long companyId, CancellationToken cancellationToken)
    {
        var json = await _dbContext.Companies.Where(c => c.Id == companyId).Select(c => c.AgeingBucketsJson)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing or blank company setting falls back to the defaults.
        if (string.IsNullOrWhiteSpace(json)) return DefaultAgeingBuckets;
        // Malformed JSON or a literal null also falls back to the defaults, rather than failing
        // the report.
        try { return JsonSerializer.Deserialize<int[]>(json) ?? DefaultAgeingBuckets; }
        catch (JsonException) { return DefaultAgeingBuckets; }
    }

    /// <summary>
    /// Days of zero or less count as Current. Otherwise the first band whose upper limit reaches
    /// the day count is used. For example, with the defaults, 45 days gives "31-60" and 400 days
    /// gives "366+". The bands must be ascending for this to be correct.
    /// </summary>
    private static string BucketLabel(int daysOverdue, int[] buckets)
    {
        if (daysOverdue <= 0) return "Current";
        for (var i = 0; i < buckets.Length; i++)
        {
            var from = i == 0 ? 1 : buckets[i - 1] + 1;
            if (daysOverdue <= buckets[i]) return $"{from}-{buckets[i]}";
        }
        return $"{buckets[^1] + 1}+";
    }

    /// <summary>
    /// The labels must match BucketLabel's text exactly, because the ageing rows are keyed by these
    /// strings.
    /// </summary>
    private static IReadOnlyList<string> BucketLabels(int[] buckets)
    {
        var labels = new List<string> { "Current" };
        for (var i = 0; i < buckets.Length; i++)
            labels.Add($"{(i == 0 ? 1 : buckets[i - 1] + 1)}-{buckets[i]}");
        labels.Add($"{buckets[^1] + 1}+");
        return labels;
    }

    private static AgeingReportDto BuildAgeingReport(IReadOnlyList<PartyInvoiceOutstandingDto> rows, int[] buckets)
    {
        var labels = BucketLabels(buckets);
        var grouped = new Dictionary<long, (string PartyName, Dictionary<string, decimal> Amounts, decimal Total)>();
        foreach (var row in rows)
        {
            if (!grouped.TryGetValue(row.PartyId, out var g))
                g = (row.PartyName, [], 0m);
            // Rows with null days, meaning settled or not yet due, are treated as -1 and land in
            // Current.
            var label = BucketLabel(row.DaysOverdue ?? -1, buckets);
            g.Amounts[label] = (g.Amounts.GetValueOrDefault(label)) + row.Outstanding;
            // A value tuple is copied, so the updated copy is written back into the dictionary.
            // The Amounts dictionary itself is shared by reference.
            g = (g.PartyName, g.Amounts, g.Total + row.Outstanding);
            grouped[row.PartyId] = g;
        }
        var list = grouped.Select(kv => new AgeingRowDto(kv.Key, kv.Value.PartyName, kv.Value.Total,
            labels.ToDictionary(l => l, l => kv.Value.Amounts.GetValueOrDefault(l)))).ToList();
        return new AgeingReportDto(labels, list);
    }

    private static OutstandingDashboardDto Summarize(IReadOnlyList<PartyInvoiceOutstandingDto> rows)
    {
        var total = 0m; var current = 0m; var overdue = 0m; var dueToday = 0m;
        var dueThisWeek = 0m; var over30 = 0m; var over90 = 0m;
        var byParty = new Dictionary<long, (string Name, decimal Out)>();
        foreach (var r in rows)
        {
            total += r.Outstanding;
            // Null days, meaning nothing left to age, and not-yet-due rows both count as current.
            if (r.DaysOverdue is null or <= 0) current += r.Outstanding; else overdue += r.Outstanding;
            if (r.DaysOverdue == 0) dueToday += r.Outstanding;
            // This covers amounts due today or within the next six days, which is seven days
            // counting today.
            if (r.DaysOverdue is >= -6 and <= 0) dueThisWeek += r.Outstanding;
            // The over-30 total includes the over-90 amounts, so the two buckets overlap.
            if (r.DaysOverdue is > 30) over30 += r.Outstanding;
            if (r.DaysOverdue is > 90) over90 += r.Outstanding;
            var cur = byParty.TryGetValue(r.PartyId, out var p) ? p.Out : 0m;
            byParty[r.PartyId] = (r.PartyName, cur + r.Outstanding);
        }
        var top = byParty.Select(kv => new DashboardTopPartyDto(kv.Key, kv.Value.Name, kv.Value.Out))
            .OrderByDescending(t => t.Amount).Take(5).ToList();
        return new OutstandingDashboardDto(total, current, overdue, dueToday, dueThisWeek, over30, over90, top);
    }
}
