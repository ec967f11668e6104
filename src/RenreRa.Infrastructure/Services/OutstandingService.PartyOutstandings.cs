/*
 * Builds a per-invoice outstanding report for one company and financial year, optionally narrowed
 * to one party. It loads invoices that are not deleted, draft or cancelled, then sums the receipt
 * allocations against each one. Invoices with no allocation rows at all fall back to amounts read
 * from JSON stored on cash transaction entries. Each invoice becomes a row with party name, a
 * sub-type taken from the party's customer type, and total, paid and balance, sorted by name, date
 * and number.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Common;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Data;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Outstanding = invoice amount less receipts allocated against it
/// (allocations with source_document_type='SI').
/// </summary>
public sealed class OutstandingService : IOutstandingService
{
    private readonly ApplicationDbContext _db;
    public OutstandingService(ApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> GetPartyOutstandingsAsync(
        long companyId, long financialYearId, long? supplierId,
        DateOnly? asOfDate, bool includeSettled, CancellationToken cancellationToken)
    {
        // A null supplierId keeps every party; otherwise it is matched against the invoice's
        // CustomerId.
        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId && !i.IsDeleted
                && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Draft
                && (supplierId == null || i.CustomerId == supplierId))
            .Select(i => new { i.Id, i.CustomerId, i.InvoiceNumber, i.InvoiceDate, i.DueDate, i.TotalAmount })
            .ToListAsync(cancellationToken);

        // Returning early skips the lookups when there are no invoice or customer ids to match.
        if (invoices.Count == 0) return Array.Empty<PartyInvoiceOutstandingDto>();

        var customerIds = invoices.Select(i => i.CustomerId).Distinct().ToList();
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        var customerNames = await _db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        // An allocation is dropped only when its receipt exists and is soft-deleted. When asOfDate
        // is given, allocations made after that date are ignored.
        var allocs = await _db.TransactionAllocations.AsNoTracking()
            .Where(a => !a.IsDeleted && a.SourceDocumentType == "SI"
                && invoiceIds.Contains(a.SourceDocumentId)
                && !_db.Receipts.Where(r => r.IsDeleted).Any(r => r.Id == a.ReceiptId)
                && (!asOfDate.HasValue || a.AllocatedOn <= asOfDate.Value))
            .Select(a => new { a.SourceDocumentId, a.AllocatedAmount })
            .ToListAsync(cancellationToken);

        // Legacy entries carry document totals but no allocation rows; for those,
        // paid totals are recovered from cash entry rows.
        var paidByInvoice = new Dictionary<long, decimal>();
        // Several allocations to one invoice add up; for example, allocations of 300 and 200 give
        // 500 paid.
        foreach (var alloc in allocs)
            paidByInvoice[alloc.SourceDocumentId] =
                paidByInvoice.GetValueOrDefault(alloc.SourceDocumentId) + alloc.AllocatedAmount;

        // Only invoices with no allocation row at all use the fallback. A partly allocated invoice
        // keeps its allocation total and never reads cash entries.
        var unpaidWithoutAllocation = invoices
            .Where(i => !paidByInvoice.ContainsKey(i.Id))
            .Select(i => i.Id)
            .ToList();

        if (unpaidWithoutAllocation.Count > 0)
        {
            // This query does not filter by company or year. The in-memory invoice id set below
            // restricts which entries count.
            var cashEntrySets = await _db.TransactionEntries.AsNoTracking()
                .Where(e => !e.IsDeleted && e.TransactionColumnType == "cash" && e.SourceDocumentData != null)
                .Select(e => e.SourceDocumentData)
                .ToListAsync(cancellationToken);
            var invoiceIdSet = unpaidWithoutAllocation.ToHashSet();

            foreach (var data in cashEntrySets)
            {
                // Skips entries whose JSON does not name an SI invoice, or names one outside the
                // fallback set. Several entries for one invoice add together.
                if (!ExtractSourceInvoiceId(data, out var invoiceId)
                    || !invoiceIdSet.Contains(invoiceId))
                {
                    continue;
                }
                paidByInvoice[invoiceId] = paidByInvoice.GetValueOrDefault(invoiceId)
                    + ExtractAmount(data);
            }
        }

        var customerTypes = await _db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.CustomerType })
            .ToDictionaryAsync(c => c.Id, c => c.CustomerType, cancellationToken);

        // For example, "Bank" maps to "Bank Loan / OD", "Loan" to "Borrowings", and a null or any
        // other type to "Trade".
        static string InferSubType(string? customerType) => customerType switch
        {
            "Bank" => "Bank Loan / OD",
            "Loan" => "Borrowings",
            _ => "Trade"
        };

        var rows = invoices.Select(i =>
        {
            // An invoice with no payment found gets 0 paid, so its balance equals its total.
            var paid = paidByInvoice.GetValueOrDefault(i.Id);
            return new PartyInvoiceOutstandingDto(
                i.Id, i.CustomerId,
                customerNames.GetValueOrDefault(i.CustomerId, "(Unknown)"),
                InferSubType(customerTypes.GetValueOrDefault(i.CustomerId)),
                i.InvoiceNumber, i.InvoiceDate, i.DueDate, i.TotalAmount, paid, i.TotalAmount - paid);
        });

        // Only a balance of exactly zero counts as settled, so overpaid invoices with a negative
        // balance stay in the list.
        if (!includeSettled)
            rows = rows.Where(r => r.Balance != 0m);

        return rows.OrderBy(r => r.CustomerName).ThenBy(r => r.InvoiceDate).ThenBy(r => r.InvoiceNumber).ToList();
    }

    /// <summary>
    /// Returns true only when the type reads "SI", compared case-insensitively, and the id parses
    /// as a long. Snake-case and camel-case keys are both tried. Empty input, non-object JSON or
    /// any exception gives false with invoiceId 0.
    /// </summary>
    private static bool ExtractSourceInvoiceId(string? json, out long invoiceId)
    {
        invoiceId = 0;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var obj = JsonNode.Parse(json)?.AsObject();
            if (obj == null) return false;

            var sourceDocumentType = EntryAmount.ReadString(obj, "source_document_type", "sourceDocumentType");
            if (!string.Equals(sourceDocumentType, "SI", StringComparison.OrdinalIgnoreCase))
                return false;

            var raw = EntryAmount.ReadString(obj, "source_document_id", "sourceDocumentId");
            return long.TryParse(raw, out invoiceId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// EntryAmount.Parse is tried first. If it yields 0, the whole string is read as a plain number
    /// and made positive; for example, "-150.5" gives 150.5. JSON text fails that parse and gives
    /// 0.
    /// </summary>
    private static decimal ExtractAmount(string? json)
    {
        var typed = EntryAmount.Parse(json, 0m);
        if (typed != 0m) return typed;
        if (string.IsNullOrWhiteSpace(json)) return 0m;
        return decimal.TryParse(json, out var v) ? Math.Abs(v) : 0m;
    }
}
