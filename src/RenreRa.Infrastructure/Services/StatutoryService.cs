/*
 * Keeps company-scoped TDS sections and TCS categories, works out withholding against a cumulative
 * threshold for each financial year, stores deductions and collections, and sums them into reports
 * for each party. The calculate methods only read. They total earlier recorded rows and return an
 * amount, which the caller then passes to the record methods unchanged. A payment that is
 * calculated but never recorded is left out of the next call's cumulative base. TDS deductions
 * start as Deducted and move to Deposited when a challan is recorded, and the TDS report splits
 * amounts by that status.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Holds no state beyond the injected context, and every write method saves straight away through
/// that context.
/// </summary>
public sealed class StatutoryService(FinanceDbContext dbContext) : IStatutoryService
{
    public async Task<IReadOnlyList<TdsSectionDto>> ListTdsSectionsAsync(
        long companyId, bool activeOnly = true, CancellationToken cancellationToken = default)
    {
        var query = dbContext.TdsSections.Where(s => s.CompanyId == companyId);
        // With activeOnly false, inactive rows are returned as well.
        if (activeOnly) query = query.Where(s => s.IsActive);

        // Rows for one section code come newest effective-from first, so several rate versions of
        // a code appear latest first; a null DeducteeType becomes a null string, otherwise the
        // enum member name.
        return await query
            .OrderBy(s => s.SectionCode).ThenByDescending(s => s.EffectiveFrom)
            .Select(s => new TdsSectionDto(s.Id, s.SectionCode, s.NatureOfPayment, s.Rate, s.ThresholdAmount,
                s.DeducteeType == null ? null : s.DeducteeType.ToString(),
                s.EffectiveFrom, s.EffectiveUntil, s.IsActive))
            .ToListAsync(cancellationToken);
    }

    public async Task<long> CreateTdsSectionAsync(
        long companyId, CreateTdsSectionRequest request, CancellationToken cancellationToken = default)
    {
        // A blank value means no deducteeType; Enum.Parse ignores case and throws
        // ArgumentException for a name it cannot match.
        var deducteeType = string.IsNullOrWhiteSpace(request.DeducteeType)
            ? (TdsDeducteeType?)null
            : Enum.Parse<TdsDeducteeType>(request.DeducteeType, ignoreCase: true);

        var section = new TdsSection
        {
            CompanyId = companyId,
            SectionCode = request.SectionCode,
            NatureOfPayment = request.NatureOfPayment,
            Rate = request.Rate,
            ThresholdAmount = request.ThresholdAmount,
            DeducteeType = deducteeType,
            EffectiveFrom = request.EffectiveFrom,
            EffectiveUntil = request.EffectiveUntil,
        };
        dbContext.TdsSections.Add(section);
        // Every DbUpdateException is reported as DUPLICATE, whatever constraint caused it.
        try { await dbContext.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException)
        { throw new AccountingException("DUPLICATE", "A TDS section with this code and effective-from date already exists."); }
        // The Id is filled in by SaveChangesAsync, so it is read only after the save.
        return section.Id;
    }

    public async Task<TdsCalculationResult> CalculateTdsAsync(
        long companyId, long financialYearId, long sectionId,
        long deducteeLedgerId, decimal taxableBase, DateOnly txnDate,
        CancellationToken cancellationToken = default)
    {
        // Filtering by companyId as well as Id means a section from another company is reported as
        // not found.
        var section = await dbContext.TdsSections
                          .FirstOrDefaultAsync(s => s.Id == sectionId && s.CompanyId == companyId, cancellationToken)
                      ?? throw new AccountingException("INVALID_TDS_SECTION", "TDS section not found for this company.");

        // The window includes both ends, and a null EffectiveUntil leaves it open; a date one day
        // past EffectiveUntil throws, while EffectiveUntil itself passes.
        if (txnDate < section.EffectiveFrom || (section.EffectiveUntil != null && txnDate > section.EffectiveUntil))
            throw new AccountingException("INVALID_TDS_SECTION",
                $"Section {section.SectionCode} is not effective on {txnDate}.");

        // Sums the earlier deductions for this company, year, section and deductee, whatever their
        // status; the nullable cast turns an empty set's null sum into 0.
        var priorBase = await dbContext.TdsDeductions
            .Where(d => d.CompanyId == companyId && d.FinancialYearId == financialYearId
                        && d.SectionId == sectionId && d.DeducteeLedgerId == deducteeLedgerId)
            .SumAsync(d => (decimal?)d.TaxableBase, cancellationToken) ?? 0m;

        var cumulativeBase = priorBase + taxableBase;
        // The threshold must be strictly exceeded: with a threshold of 30,000, prior 20,000 and
        // current 10,000, the cumulative 30,000 gives no deduction.
        if (cumulativeBase <= section.ThresholdAmount)
            return new TdsCalculationResult(false, 0m, section.Rate, $"Cumulative payments (₹{cumulativeBase:N2}) have not crossed the ₹{section.ThresholdAmount:N2} threshold yet.");

        // Rate is a percentage applied to the current payment only, not to earlier ones, with no
        // rounding: prior 25,000, current 10,000, threshold 30,000 and rate 10 give 1,000.
        var tdsAmount = taxableBase * section.Rate / 100m;
        return new TdsCalculationResult(true, tdsAmount, section.Rate, null);
    }

    public async Task<long> RecordTdsDeductionAsync(
        RecordTdsDeductionRequest request, CancellationToken cancellationToken = default)
    {
        // Base, rate and amount are stored as the caller supplies them, with no check against the
        // section; CreatedAt is UTC and is what the report's date filter uses.
        var deduction = new TdsDeduction
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            PaymentId = request.PaymentId,
            SectionId = request.SectionId,
            DeducteeLedgerId = request.DeducteeLedgerId,
            TaxableBase = request.TaxableBase,
            RateApplied = request.RateApplied,
            TdsAmount = request.TdsAmount,
            VoucherId = request.VoucherId,
            Status = TdsDeductionStatus.Deducted,
            CreatedAt = DateTime.UtcNow,
        };
        dbContext.TdsDeductions.Add(deduction);
        await dbContext.SaveChangesAsync(cancellationToken);
        return deduction.Id;
    }

    public async Task RecordTdsChallanAsync(
        long deductionId, string challanNumber, DateOnly challanDate, DateOnly depositedDate,
        CancellationToken cancellationToken = default)
    {
        // The deduction is looked up by id alone; calling again overwrites the earlier challan
        // details.
        var deduction = await dbContext.TdsDeductions.FirstOrDefaultAsync(d => d.Id == deductionId, cancellationToken);
        if (deduction is null) throw new AccountingException("NOT_FOUND", "TDS deduction not found.");

        deduction.ChallanNumber = challanNumber;
        deduction.ChallanDate = challanDate;
        deduction.DepositedDate = depositedDate;
        // Deposited moves this deduction's amount from the report's pending column to its
        // deposited column.
        deduction.Status = TdsDeductionStatus.Deposited;
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<TdsReportRowDto>> GetTdsReportAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.TdsDeductions.Where(d => d.CompanyId == companyId && d.FinancialYearId == financialYearId);
        // Dates filter on CreatedAt, the UTC time of recording, not on a transaction date;
        // fromDate begins at midnight.
        if (fromDate is not null) query = query.Where(d => d.CreatedAt >= fromDate.Value.ToDateTime(TimeOnly.MinValue));
        // TimeOnly.MaxValue extends toDate to the end of that day, so deductions recorded late on
        // that day are still included.
        if (toDate is not null) query = query.Where(d => d.CreatedAt <= toDate.Value.ToDateTime(TimeOnly.MaxValue));

        // Inner joins drop any deduction whose ledger or section row is missing; rows are loaded
        // into memory and grouped there.
        var rows = await query
            .Join(dbContext.Ledgers, d => d.DeducteeLedgerId, l => l.Id, (d, l) => new { d, l })
            .Join(dbContext.TdsSections, x => x.d.SectionId, s => s.Id, (x, s) => new
            {
                x.d.TaxableBase, x.d.TdsAmount, x.d.Status,
                DeducteeLedgerId = x.l.Id, DeducteeName = x.l.Name,
                s.SectionCode, s.NatureOfPayment,
            })
            .ToListAsync(cancellationToken);

        // Groups by deductee and section; a status other than Deposited or Deducted counts toward
        // the total but toward neither split column, and rows are sorted by total TDS, largest
        // first.
        return rows
            .GroupBy(x => new { x.DeducteeLedgerId, x.DeducteeName, x.SectionCode, x.NatureOfPayment })
            .Select(g => new TdsReportRowDto(
                g.Key.DeducteeLedgerId, g.Key.DeducteeName, g.Key.SectionCode, g.Key.NatureOfPayment,
                g.Sum(x => x.TaxableBase), g.Sum(x => x.TdsAmount),
                g.Where(x => x.Status == TdsDeductionStatus.Deposited).Sum(x => x.TdsAmount),
                g.Where(x => x.Status == TdsDeductionStatus.Deducted).Sum(x => x.TdsAmount)))
            .OrderByDescending(r => r.TdsAmount)
            .ToList();
    }

    // --------------------------------------------------------------------
    // TCS (Tax Collected at Source) — mirrors the TDS flow
    // --------------------------------------------------------------------
    public async Task<IReadOnlyList<TcsCategoryDto>> ListTcsCategoriesAsync(
        long companyId, bool activeOnly = true, CancellationToken cancellationToken = default)
    {
        // Same as the TDS list, but ordered by code alone, with no secondary order for versions of
        // a code.
        var query = dbContext.TcsCategories.Where(c => c.CompanyId == companyId);
        if (activeOnly) query = query.Where(c => c.IsActive);

        return await query
            .OrderBy(c => c.CategoryCode)
            .Select(c => new TcsCategoryDto(c.Id, c.CategoryCode, c.Description, c.Rate,
                c.ThresholdAmount, c.EffectiveFrom, c.EffectiveUntil, c.IsActive))
            .ToListAsync(cancellationToken);
    }

    public async Task<long> CreateTcsCategoryAsync(
        long companyId, CreateTcsCategoryRequest request, CancellationToken cancellationToken = default)
    {
        var category = new TcsCategory
        {
            CompanyId = companyId,
            CategoryCode = request.CategoryCode,
            Description = request.Description,
            Rate = request.Rate,
            ThresholdAmount = request.ThresholdAmount,
            EffectiveFrom = request.EffectiveFrom,
            EffectiveUntil = request.EffectiveUntil,
        };
        dbContext.TcsCategories.Add(category);
        // As with TDS sections, any save failure is reported as DUPLICATE.
        try { await dbContext.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException)
        { throw new AccountingException("DUPLICATE", "A TCS category with this code and effective-from date already exists."); }
        return category.Id;
    }

    public async Task<TcsCalculationResult> CalculateTcsAsync(
        long companyId, long financialYearId, long categoryId,
        long customerLedgerId, decimal taxableBase, DateOnly txnDate,
        CancellationToken cancellationToken = default)
    {
        // A category from another company is reported as not found.
        var category = await dbContext.TcsCategories
                           .FirstOrDefaultAsync(c => c.Id == categoryId && c.CompanyId == companyId, cancellationToken)
                       ?? throw new AccountingException("INVALID_TCS_CATEGORY", "TCS category not found for this company.");

        // Same inclusive effective window as the TDS check.
        if (txnDate < category.EffectiveFrom || (category.EffectiveUntil != null && txnDate > category.EffectiveUntil))
            throw new AccountingException("INVALID_TCS_CATEGORY",
                $"Category {category.CategoryCode} is not effective on {txnDate}.");

        // Collections store no customer, so earlier sales for this customer are found by matching
        // each collection's sales invoice to customerLedgerId.
        var priorBase = await dbContext.TcsCollections
            .Where(c => c.CompanyId == companyId && c.FinancialYearId == financialYearId
                        && c.CategoryId == categoryId
                        && dbContext.SalesInvoices.Any(si => si.Id == c.SalesInvoiceId
                                                             && si.CustomerLedgerId == customerLedgerId))
            .SumAsync(c => (decimal?)c.TaxableBase, cancellationToken) ?? 0m;

        var cumulativeBase = priorBase + taxableBase;
        // Equal to the threshold still means nothing is collected.
        if (cumulativeBase <= category.ThresholdAmount)
            return new TcsCalculationResult(false, 0m, category.Rate,
                $"Cumulative sales (₹{cumulativeBase:N2}) have not crossed the ₹{category.ThresholdAmount:N2} threshold yet.");

        // Only the current sale is taxed at the percentage rate, unrounded.
        var tcsAmount = taxableBase * category.Rate / 100m;
        return new TcsCalculationResult(true, tcsAmount, category.Rate, null);
    }

    public async Task RecordTcsCollectionAsync(
        RecordTcsCollectionRequest request, CancellationToken cancellationToken = default)
    {
        // Collections carry no status and no id is returned, so nothing later refers back to a
        // specific collection.
        var collection = new TcsCollection
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            SalesInvoiceId = request.SalesInvoiceId,
            CategoryId = request.CategoryId,
            TaxableBase = request.TaxableBase,
            RateApplied = request.RateApplied,
            TcsAmount = request.TcsAmount,
            CreatedAt = DateTime.UtcNow,
        };
        dbContext.TcsCollections.Add(collection);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<TcsReportRowDto>> GetTcsReportAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.TcsCollections.Where(c => c.CompanyId == companyId && c.FinancialYearId == financialYearId);
        // Same CreatedAt-based day range as the TDS report.
        if (fromDate is not null) query = query.Where(c => c.CreatedAt >= fromDate.Value.ToDateTime(TimeOnly.MinValue));
        if (toDate is not null) query = query.Where(c => c.CreatedAt <= toDate.Value.ToDateTime(TimeOnly.MaxValue));

        // The customer is reached through the sales invoice; collections whose invoice, ledger or
        // category row is missing drop out of these inner joins.
        var rows = await query
            .Join(dbContext.SalesInvoices, c => c.SalesInvoiceId, si => si.Id, (c, si) => new
            {
                c.TaxableBase, c.TcsAmount, c.CategoryId, si.CustomerLedgerId,
            })
            .Join(dbContext.Ledgers, x => x.CustomerLedgerId, l => l.Id, (x, l) => new
            {
                x.TaxableBase, x.TcsAmount, x.CategoryId, LedgerName = l.Name,
            })
            .Join(dbContext.TcsCategories, x => x.CategoryId, cat => cat.Id, (x, cat) => new
            {
                x.TaxableBase, x.TcsAmount, x.LedgerName, cat.CategoryCode, cat.Description,
            })
            .ToListAsync(cancellationToken);

        // Groups by ledger name rather than ledger id, so two customers whose ledgers share a name
        // fall into one row; rows are sorted by TCS amount, largest first.
        return rows
            .GroupBy(x => new { x.LedgerName, x.CategoryCode, x.Description })
            .Select(g => new TcsReportRowDto(
                g.Key.LedgerName, g.Key.CategoryCode, g.Key.Description,
                g.Sum(x => x.TaxableBase), g.Sum(x => x.TcsAmount)))
            .OrderByDescending(r => r.TcsAmount)
            .ToList();
    }
}
