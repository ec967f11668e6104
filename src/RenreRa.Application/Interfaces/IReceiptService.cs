/*
 * Contract for customer receipts: creating, posting, cancelling, bouncing the cheque of a receipt,
 * clearing a cheque, listing by status and reading a receipt with its allocations.
 */
using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Application.Interfaces;

public interface IReceiptService
{
    Task<CreateReceiptResult> CreateReceiptAsync(CreateReceiptRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostReceiptResult> PostReceiptAsync(long receiptId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Here the reason is nullable for cancel and bounce, unlike in the payment contract.
    /// </summary>
    Task<CancelReceiptResult> CancelReceiptAsync(long receiptId, long userId, string? reason, CancellationToken cancellationToken = default);
    Task<BounceReceiptResult> BounceReceiptChequeAsync(long receiptId, long userId, string? reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clearing is addressed by cheque id and names the ledger the money is cleared to.
    /// </summary>
    Task<ClearChequeResult> ClearChequeReceiptAsync(long chequeId, long clearToLedgerId, long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReceiptDto>> ListReceiptsAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
    Task<ReceiptWithAllocationsDto?> GetReceiptWithAllocationsAsync(long receiptId, CancellationToken cancellationToken = default);
}
