/*
 * Contract for supplier payments: creating, posting with options, cancelling, bouncing the cheque
 * of a payment, clearing a cheque, listing by status and reading a payment with its allocations.
 * Each action takes the acting user id.
 */
using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Application.Interfaces;

public interface IPaymentService
{
    Task<CreatePaymentResult> CreatePaymentAsync(CreatePaymentRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostPaymentResult> PostPaymentAsync(long paymentId, long userId, PostPaymentOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancelling and bouncing a payment need a non-null reason string.
    /// </summary>
    Task<CancelPaymentResult> CancelPaymentAsync(long paymentId, long userId, string reason, CancellationToken cancellationToken = default);
    Task<BouncePaymentResult> BouncePaymentChequeAsync(long paymentId, long userId, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clearing is addressed by cheque id, not payment id, and names the ledger the money is
    /// cleared from.
    /// </summary>
    Task<ClearChequeResult> ClearChequePaymentAsync(long chequeId, long clearFromLedgerId, long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentDto>> ListPaymentsAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the receipt lookup, the result is not nullable.
    /// </summary>
    Task<PaymentWithAllocationsDto> GetPaymentWithAllocationsAsync(long paymentId, CancellationToken cancellationToken = default);
}
