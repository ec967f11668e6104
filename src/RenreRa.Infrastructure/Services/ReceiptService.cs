/*
 * Receipts are recorded against a customer ledger and taken through their lifecycle: created as a
 * draft with optional invoice allocations, posted as a RECEIPT journal, then cancelled or bounced,
 * with post-dated cheques cleared through a CONTRA journal. Every write method opens its own
 * database transaction only when the caller has none and commits or rolls back only a transaction
 * it opened. Posting, cancelling, bouncing and clearing first lock the row they change with SELECT
 * ... FOR UPDATE and check its status after the lock. Voucher creation, posting and reversal are
 * delegated to the voucher service, invoice balances to the outstanding service, and each change
 * is written to the audit service. The cheque's status and ClearingVoucherId decide which journals
 * a later cancel or bounce reverses.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;
public sealed class ReceiptService:IReceiptService
{
/// <summary>
/// The fields are set once in the constructor and never reassigned; the DbContext is shared with
/// whatever transaction the caller already opened.
/// </summary>
private FinanceDbContext _db;private IVoucherService _vouchers;private IOutstandingService _outstanding;private IAuditService _audit;
public ReceiptService(FinanceDbContext dbContext,IVoucherService vouchers,IOutstandingService outstanding,IAuditService audit){_db=dbContext;_vouchers=vouchers;_outstanding=outstanding;_audit=audit;}

/// <summary>
/// Validates the request, returns an earlier receipt for a repeated idempotency key, then writes a
/// Draft receipt and its allocation rows. No journal exists until PostReceiptAsync runs.
/// </summary>
public async Task<CreateReceiptResult>CreateReceiptAsync(CreateReceiptRequest request,long userId,CancellationToken cancellationToken=default)
{
// Zero and negative amounts are rejected before any database work.
if(request.Amount<=0)throw new AccountingException("INVALID_RECEIPT","Amount must be greater than zero.");
// This check covers only the cheque number; the cheque date is enforced by the next line, which
// applies to any non-empty cheque number.
if(request.IsPdc&&string.IsNullOrWhiteSpace(request.ChequeNumber))throw new AccountingException("INVALID_RECEIPT","A post-dated cheque requires a cheque number and date.");
// PostReceiptAsync reads ChequeDate with a null-forgiving operator whenever a cheque number
// exists, so this rule must hold for every saved receipt.
if(!string.IsNullOrEmpty(request.ChequeNumber)&&request.ChequeDate==null)throw new AccountingException("INVALID_RECEIPT","A cheque requires a cheque number and date.");
// When a caller already opened a transaction, this method joins it and leaves commit and rollback
// to that caller. The finally block disposes only a transaction created here, because transaction
// stays null otherwise.
bool ownsTransaction=_db.Database.CurrentTransaction==null;IDbContextTransaction?transaction=ownsTransaction?await _db.Database.BeginTransactionAsync(cancellationToken):null;
try
{
// ---- duplicate submit guard: if this idempotency key is already used, return the existing receipt instead of creating a second one.
if(!string.IsNullOrEmpty(request.IdempotencyKey))
{
// The key is matched only within the request's company, so two companies can reuse the same key
// independently.
long? existingId=await _db.Receipts.Where(r=>r.CompanyId==request.CompanyId&&r.IdempotencyKey==request.IdempotencyKey).Select(r=>(long?)r.Id).FirstOrDefaultAsync(cancellationToken);
// Nothing has been written on this path, so the commit only closes the transaction this method
// opened. The true flag tells the caller that the id belongs to an existing receipt.
if(existingId!=null){ if(ownsTransaction)await transaction!.CommitAsync(cancellationToken); return new CreateReceiptResult(existingId.Value,true); }
}
// The company and financial-year check comes before any insert.
await _vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId,request.FinancialYearId,cancellationToken);
// A missing ledger, a ledger of another company and an inactive ledger all raise the same
// INVALID_LEDGER error.
Ledger customer=await _db.Ledgers.FirstOrDefaultAsync(l=>l.Id==request.CustomerLedgerId&&l.CompanyId==request.CompanyId,cancellationToken)??throw new AccountingException("INVALID_LEDGER","Customer ledger not found or disabled.");
if(!customer.IsActive)throw new AccountingException("INVALID_LEDGER","Customer ledger not found or disabled.");
// Only lines with a positive amount come back, so zero-amount allocation lines never become rows.
var validAllocations=await ValidateAllocationsAsync(request.CustomerLedgerId,request.Amount,request.Allocations,cancellationToken);
Receipt receipt=new Receipt{CompanyId=request.CompanyId,FinancialYearId=request.FinancialYearId,BranchId=request.BranchId,ReceiptDate=request.ReceiptDate,CustomerLedgerId=request.CustomerLedgerId,
PaymentModeId=request.PaymentModeId,PaymentLedgerId=request.PaymentLedgerId,IsPdc=request.IsPdc,Amount=request.Amount,ReferenceNumber=request.ReferenceNumber,
ChequeNumber=request.ChequeNumber,ChequeDate=request.ChequeDate,ChequeBankName=request.ChequeBankName,Narration=request.Narration,Status=ReceiptPaymentStatus.Draft,
IdempotencyKey=request.IdempotencyKey,CreatedBy=userId,CreatedAt=DateTime.UtcNow};
// The receipt is saved on its own first so that receipt.Id holds the generated key before the
// allocation rows refer to it.
_db.Receipts.Add(receipt);await _db.SaveChangesAsync(cancellationToken);
foreach(var a in validAllocations)_db.ReceiptAllocations.Add(new ReceiptAllocation{ReceiptId=receipt.Id,SalesInvoiceId=a.SalesInvoiceId,AllocatedAmount=a.Amount,CreatedAt=DateTime.UtcNow});
await _db.SaveChangesAsync(cancellationToken);
await _audit.LogAsync(userId,"create","receipt",receipt.Id,null,null,null,null,null,request.CompanyId,cancellationToken);
// A false flag marks a receipt that was created by this call.
if(ownsTransaction)await transaction!.CommitAsync(cancellationToken);
return new CreateReceiptResult(receipt.Id,false);
}
catch{if(ownsTransaction)await transaction!.RollbackAsync(cancellationToken);throw;}
finally{transaction?.Dispose();}
}

/// <summary>
/// Turns a Draft receipt into a posted RECEIPT journal, records a Cheque when a cheque number
/// exists, and stores the voucher number as the receipt number.
/// </summary>
public async Task<PostReceiptResult>PostReceiptAsync(long receiptId,long userId,CancellationToken cancellationToken=default)
{
bool ownsTransaction=_db.Database.CurrentTransaction==null;IDbContextTransaction?transaction=ownsTransaction?await _db.Database.BeginTransactionAsync(cancellationToken):null;
try
{
// The row lock makes a concurrent post, cancel or bounce of the same receipt wait, so the status
// check below sees the committed state.
Receipt receipt=await _db.Receipts.FromSqlInterpolated($"SELECT * FROM tbl_fin_receipt WHERE id = {receiptId} FOR UPDATE").FirstOrDefaultAsync(cancellationToken)
??throw new AccountingException("NOT_FOUND","Receipt not found.");
if(receipt.Status!=ReceiptPaymentStatus.Draft)throw new AccountingException("INVALID_STATE","Only a draft receipt can be posted (current status: "+receipt.Status.ToString().ToLowerInvariant()+").");
await _vouchers.AssertCompanyAndFyOpenAsync(receipt.CompanyId,receipt.FinancialYearId,cancellationToken);
// FirstAsync throws if the company row is missing, instead of returning null.
var company=await _db.Companies.FirstAsync(c=>c.Id==receipt.CompanyId,cancellationToken);
// ---- over-allocation recheck at post time
var allocations=await _db.ReceiptAllocations.Where(a=>a.ReceiptId==receiptId).ToListAsync(cancellationToken);
// Outstanding balances may have dropped since the draft was created. For example, 500 allocated
// against an invoice now showing 300 outstanding fails the whole post. An invoice that the
// outstanding service no longer returns is skipped here.
foreach(var a in allocations)
{
var inv=await _outstanding.GetInvoiceOutstandingAsync(a.SalesInvoiceId,cancellationToken);
if(inv!=null&&a.AllocatedAmount>inv.Outstanding)throw new AccountingException("OVER_ALLOCATION",$"Invoice #{a.SalesInvoiceId} no longer has enough outstanding to cover this allocation (another payment may have been posted since).");
}
// ---- the receipt journal: Dr the settlement ledger (bank/cash/wallet, or PDC Receivable when post-dated), Cr the customer ledger.
long debitLedgerId=receipt.PaymentLedgerId;
// A post-dated cheque has not reached the bank yet, so the debit goes to the company's PDC
// Receivable ledger and PaymentLedgerId is not used.
if(receipt.IsPdc)
{
if(company.PdcReceivableLedgerId==null)throw new AccountingException("MISSING_LEDGER_CONFIG","No PDC Receivable ledger is configured for this company (Setup → Ledger configuration).");
debitLedgerId=company.PdcReceivableLedgerId.Value;
}
// Both lines carry receipt.Amount, so the journal always balances whatever the allocations add up
// to.
var entries=new List<VoucherEntryInput>
{
new() {LedgerId=debitLedgerId,EntryType=BalanceType.Debit,Amount=receipt.Amount,Narration="Receipt"},
new() {LedgerId=receipt.CustomerLedgerId,EntryType=BalanceType.Credit,Amount=receipt.Amount,Narration="Receipt"}
};
// The voucher is created and then posted in two calls; the number returned by posting becomes the
// receipt number.
var voucherResult=await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
{
CompanyId=receipt.CompanyId,FinancialYearId=receipt.FinancialYearId,BranchId=receipt.BranchId,VoucherTypeCode="RECEIPT",VoucherDate=receipt.ReceiptDate,
Narration=("Receipt — "+receipt.Narration).Trim(),ReferenceNumber=receipt.ReferenceNumber,Entries=entries
},userId,cancellationToken);
PostVoucherResult posted=await _vouchers.PostVoucherAsync(voucherResult.Id,userId,cancellationToken);
// ---- optionally record the cheque instrument linked to this receipt
long? chequeId=null;
// A PDC starts as Received and waits for ClearChequeReceiptAsync. Any other cheque starts as
// Deposited and has no clearing step.
if(!string.IsNullOrEmpty(receipt.ChequeNumber))
{
Cheque cheque=new Cheque{CompanyId=receipt.CompanyId,Direction=ChequeDirection.Received,ChequeNumber=receipt.ChequeNumber,ChequeDate=receipt.ChequeDate!.Value,
BankName=receipt.ChequeBankName,PartyLedgerId=receipt.CustomerLedgerId,Amount=receipt.Amount,IsPdc=receipt.IsPdc,
Status=receipt.IsPdc?ChequeStatus.Received:ChequeStatus.Deposited,SourceType="receipt",SourceId=receiptId,CreatedBy=userId,CreatedAt=DateTime.UtcNow};
// Saving here assigns cheque.Id, which is then stored on the receipt.
_db.Cheques.Add(cheque);await _db.SaveChangesAsync(cancellationToken);chequeId=cheque.Id;
}
// Status, receipt number and voucher and cheque links are set together and saved in one
// SaveChanges.
receipt.Status=ReceiptPaymentStatus.Posted;receipt.ReceiptNumber=posted.VoucherNumber;receipt.VoucherId=voucherResult.Id;receipt.ChequeId=chequeId;
receipt.PostedBy=userId;receipt.PostedAt=DateTime.UtcNow;await _db.SaveChangesAsync(cancellationToken);
await _audit.LogAsync(userId,"post","receipt",receiptId,null,new{receiptNumber=posted.VoucherNumber},null,null,null,receipt.CompanyId,cancellationToken);
if(ownsTransaction)await transaction!.CommitAsync(cancellationToken);
return new PostReceiptResult(receiptId,posted.VoucherNumber);
}
catch{if(ownsTransaction)await transaction!.RollbackAsync(cancellationToken);throw;}
finally{transaction?.Dispose();}
}

/// <summary>
/// Reverses a Posted receipt's journal, also reverses a clearing journal if the cheque had cleared,
/// and marks both the receipt and the cheque Cancelled. A Bounced or Draft receipt fails the status
/// check.
/// </summary>
public async Task<CancelReceiptResult>CancelReceiptAsync(long receiptId,long userId,string? reason,CancellationToken cancellationToken=default)
{
bool ownsTransaction=_db.Database.CurrentTransaction==null;IDbContextTransaction?transaction=ownsTransaction?await _db.Database.BeginTransactionAsync(cancellationToken):null;
try
{
Receipt receipt=await _db.Receipts.FromSqlInterpolated($"SELECT * FROM tbl_fin_receipt WHERE id = {receiptId} FOR UPDATE").FirstOrDefaultAsync(cancellationToken)
??throw new AccountingException("NOT_FOUND","Receipt not found.");
if(receipt.Status!=ReceiptPaymentStatus.Posted)throw new AccountingException("INVALID_STATE","Only a posted receipt can be cancelled (current status: "+receipt.Status.ToString().ToLowerInvariant()+").");
await _vouchers.AssertCompanyAndFyOpenAsync(receipt.CompanyId,receipt.FinancialYearId,cancellationToken);
// Posted receipts always have VoucherId set by PostReceiptAsync. The reversal number returned here
// is the one reported to the caller and written to the audit log.
var reversal=await _vouchers.CancelVoucherAsync(receipt.VoucherId!.Value,userId,reason??"Receipt cancelled",cancellationToken);
// A Cleared cheque has its CONTRA journal reversed as well, so money moved into the bank ledger is
// also taken back. A cheque in any other state is only marked Cancelled.
if(receipt.ChequeId!=null){var cheque=await _db.Cheques.FirstAsync(c=>c.Id==receipt.ChequeId.Value,cancellationToken);if(cheque.Status==ChequeStatus.Cleared)await _vouchers.CancelVoucherAsync(cheque.ClearingVoucherId!.Value,userId,reason??"Receipt cancelled",cancellationToken);cheque.Status=ChequeStatus.Cancelled;}
receipt.Status=ReceiptPaymentStatus.Cancelled;receipt.CancelledBy=userId;receipt.CancelledAt=DateTime.UtcNow;receipt.CancelReason=reason;
await _db.SaveChangesAsync(cancellationToken);
await _audit.LogAsync(userId,"cancel","receipt",receiptId,null,new{reversalNumber=reversal.ReversalNumber},reason,null,null,receipt.CompanyId,cancellationToken);
if(ownsTransaction)await transaction!.CommitAsync(cancellationToken);
return new CancelReceiptResult(receiptId,reversal.ReversalNumber);
}
catch{if(ownsTransaction)await transaction!.RollbackAsync(cancellationToken);throw;}
finally{transaction?.Dispose();}
}

/// <summary>
/// Marks the cheque of a Posted receipt as bounced and reverses the journals that hold its money.
/// Unlike cancellation, the receipt ends in the Bounced state.
/// </summary>
public async Task<BounceReceiptResult>BounceReceiptChequeAsync(long receiptId,long userId,string? reason,CancellationToken cancellationToken=default)
{
bool ownsTransaction=_db.Database.CurrentTransaction==null;IDbContextTransaction?transaction=ownsTransaction?await _db.Database.BeginTransactionAsync(cancellationToken):null;
try
{
Receipt receipt=await _db.Receipts.FromSqlInterpolated($"SELECT * FROM tbl_fin_receipt WHERE id = {receiptId} FOR UPDATE").FirstOrDefaultAsync(cancellationToken)
??throw new AccountingException("NOT_FOUND","Receipt not found.");
// A receipt already Bounced or Cancelled is no longer Posted, so it cannot be bounced a second
// time.
if(receipt.Status!=ReceiptPaymentStatus.Posted)throw new AccountingException("INVALID_STATE","Only a posted receipt can be marked bounced (current status: "+receipt.Status.ToString().ToLowerInvariant()+").");
// Receipts paid without a cheque number never got a cheque and cannot bounce.
if(receipt.ChequeId==null)throw new AccountingException("INVALID_STATE","This receipt has no associated cheque.");
await _vouchers.AssertCompanyAndFyOpenAsync(receipt.CompanyId,receipt.FinancialYearId,cancellationToken);
// ---- reverse whichever journal currently holds the money: the clearing journal and then the receipt journal if a PDC was already cleared (Cleared state), else the original receipt journal.
Cheque cheque=await _db.Cheques.FromSqlInterpolated($"SELECT * FROM tbl_fin_cheque WHERE id = {receipt.ChequeId.Value} FOR UPDATE").FirstAsync(cancellationToken);
// A Cheque can reach Cancelled through CancelReceiptAsync, so this second check is needed even
// though the receipt status was already checked.
if(cheque.Status is ChequeStatus.Bounced or ChequeStatus.Cancelled)throw new AccountingException("INVALID_STATE","Cheque is already "+cheque.Status.ToString().ToLowerInvariant()+".");
// A bounced cheque reverses whichever journal currently holds the money. After clearing, the funds
// sit in the bank through the CONTRA voucher, so that voucher is cancelled along with the receipt journal. Before clearing, the
// original receipt journal is cancelled. A Cleared cheque always has ClearingVoucherId set by
// ClearChequeReceiptAsync.
long voucherToReverse=cheque.Status==ChequeStatus.Cleared?cheque.ClearingVoucherId!.Value:receipt.VoucherId!.Value;
// For a Cleared cheque the reversal number returned and audited belongs to the CONTRA journal, not
// to the receipt journal.
var reversal=await _vouchers.CancelVoucherAsync(voucherToReverse,userId,reason??"Cheque bounced",cancellationToken);
// This second reversal runs only after a clearing reversal, so a cleared cheque leaves both
// journals reversed.
if(cheque.Status==ChequeStatus.Cleared)await _vouchers.CancelVoucherAsync(receipt.VoucherId!.Value,userId,reason??"Cheque bounced",cancellationToken);
cheque.Status=ChequeStatus.Bounced;cheque.UpdatedAt=DateTime.UtcNow;
// The bounce reason is kept in CancelReason; CancelledBy and CancelledAt are left unset.
receipt.Status=ReceiptPaymentStatus.Bounced;receipt.CancelReason=reason;
await _db.SaveChangesAsync(cancellationToken);
// The audit action stays "cancel"; the action field inside the detail is what marks the entry as a
// bounce.
await _audit.LogAsync(userId,"cancel","receipt",receiptId,null,new{reversalNumber=reversal.ReversalNumber,action="cheque_bounced"},reason,null,null,receipt.CompanyId,cancellationToken);
if(ownsTransaction)await transaction!.CommitAsync(cancellationToken);
return new BounceReceiptResult(receiptId,reversal.ReversalNumber);
}
catch{if(ownsTransaction)await transaction!.RollbackAsync(cancellationToken);throw;}
finally{transaction?.Dispose();}
}

/// <summary>
/// Moves a received PDC from the PDC Receivable ledger to the chosen bank ledger through a posted
/// CONTRA journal and marks the cheque Cleared.
/// </summary>
public async Task<ClearChequeResult>ClearChequeReceiptAsync(long chequeId,long clearToLedgerId,long userId,CancellationToken cancellationToken=default)
{
bool ownsTransaction=_db.Database.CurrentTransaction==null;IDbContextTransaction?transaction=ownsTransaction?await _db.Database.BeginTransactionAsync(cancellationToken):null;
try
{
Cheque cheque=await _db.Cheques.FromSqlInterpolated($"SELECT * FROM tbl_fin_cheque WHERE id = {chequeId} FOR UPDATE").FirstOrDefaultAsync(cancellationToken)
??throw new AccountingException("NOT_FOUND","Cheque not found.");
// A cheque issued by the company is reported as not found, the same as a missing id.
if(cheque.Direction!=ChequeDirection.Received)throw new AccountingException("NOT_FOUND","Cheque not found.");
if(!cheque.IsPdc)throw new AccountingException("INVALID_STATE","Only a post-dated cheque needs a separate clearing step.");
// Only the Received state can be cleared, so clearing twice, or clearing after a bounce or cancel,
// fails here.
if(cheque.Status!=ChequeStatus.Received)throw new AccountingException("INVALID_STATE","Only a received (not yet cleared) PDC can be cleared (current status: "+cheque.Status.ToString().ToLowerInvariant()+").");
// The receipt is found through the cheque's SourceId, and only its financial year and branch are
// used for the journal.
Receipt receipt=await _db.Receipts.FirstAsync(r=>r.Id==cheque.SourceId,cancellationToken);
Company company=await _db.Companies.FirstAsync(c=>c.Id==cheque.CompanyId,cancellationToken);
if(company.PdcReceivableLedgerId==null)throw new AccountingException("MISSING_LEDGER_CONFIG","No PDC Receivable ledger is configured.");
// ---- clearing journal: Dr the real bank ledger, Cr the PDC Receivable ledger (uses CONTRA).
var entries=new List<VoucherEntryInput>
{
new() {LedgerId=clearToLedgerId,EntryType=BalanceType.Debit,Amount=cheque.Amount,Narration="PDC cleared — cheque "+cheque.ChequeNumber},
new() {LedgerId=company.PdcReceivableLedgerId.Value,EntryType=BalanceType.Credit,Amount=cheque.Amount,Narration="PDC cleared — cheque "+cheque.ChequeNumber}
};
// The clearing journal is dated with the current UTC date, while its financial year comes from the
// original receipt.
var voucherResult=await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
{
CompanyId=cheque.CompanyId,FinancialYearId=receipt.FinancialYearId,BranchId=receipt.BranchId,VoucherTypeCode="CONTRA",VoucherDate=DateOnly.FromDateTime(DateTime.UtcNow),
Narration="PDC clearing — cheque "+cheque.ChequeNumber,ReferenceNumber=cheque.ChequeNumber,Entries=entries
},userId,cancellationToken);
await _vouchers.PostVoucherAsync(voucherResult.Id,userId,cancellationToken);
// ClearingVoucherId must be set together with the Cleared status, because cancel and bounce read
// it with a null-forgiving operator whenever the status is Cleared.
cheque.Status=ChequeStatus.Cleared;cheque.ClearingVoucherId=voucherResult.Id;cheque.UpdatedAt=DateTime.UtcNow;
await _db.SaveChangesAsync(cancellationToken);
await _audit.LogAsync(userId,"update","cheque",chequeId,null,new{action="cleared",clearingVoucherId=voucherResult.Id},null,null,null,cheque.CompanyId,cancellationToken);
if(ownsTransaction)await transaction!.CommitAsync(cancellationToken);
return new ClearChequeResult(chequeId,voucherResult.Id);
}
catch{if(ownsTransaction)await transaction!.RollbackAsync(cancellationToken);throw;}
finally{transaction?.Dispose();}
}

/// <summary>
/// Returns at most 200 receipts of one company and year, newest id first, with the customer name
/// joined in.
/// </summary>
public async Task<IReadOnlyList<ReceiptDto>>ListReceiptsAsync(long companyId,long financialYearId,string? status=null,CancellationToken cancellationToken=default)
{
var query=_db.Receipts.Where(r=>r.CompanyId==companyId&&r.FinancialYearId==financialYearId);
// Enum.Parse ignores case, so "Posted" and "posted" match the same status, and it throws for a
// name that is not a ReceiptPaymentStatus.
if(status!=null){ReceiptPaymentStatus parsedStatus=Enum.Parse<ReceiptPaymentStatus>(status,true);query=query.Where(r=>r.Status==parsedStatus);}
// The inner join drops any receipt whose customer ledger row does not exist. Take is applied
// before the join, so the result can hold fewer than 200 rows.
return await query.OrderByDescending(r=>r.Id).Take(200).Join(_db.Ledgers,r=>r.CustomerLedgerId,l=>l.Id,(r,l)=>new ReceiptDto
{Id=r.Id,ReceiptNumber=r.ReceiptNumber,ReceiptDate=r.ReceiptDate,CustomerLedgerId=r.CustomerLedgerId,CustomerName=l.Name,Amount=r.Amount,
Status=r.Status.ToString().ToLower(),IsPdc=r.IsPdc,VoucherId=r.VoucherId,CancelReason=r.CancelReason}).ToListAsync(cancellationToken);
}

/// <summary>
/// Returns null when the receipt is missing, or when its customer ledger is missing, because the
/// join drops it.
/// </summary>
public async Task<ReceiptWithAllocationsDto?>GetReceiptWithAllocationsAsync(long receiptId,CancellationToken cancellationToken=default)
{
var receipt=await _db.Receipts.Where(r=>r.Id==receiptId).Join(_db.Ledgers,r=>r.CustomerLedgerId,l=>l.Id,(r,l)=>new ReceiptDto
{Id=r.Id,ReceiptNumber=r.ReceiptNumber,ReceiptDate=r.ReceiptDate,CustomerLedgerId=r.CustomerLedgerId,CustomerName=l.Name,Amount=r.Amount,
Status=r.Status.ToString().ToLower(),IsPdc=r.IsPdc,VoucherId=r.VoucherId,CancelReason=r.CancelReason}).FirstOrDefaultAsync(cancellationToken);
if(receipt==null)return null;
// Allocations are joined to sales invoices to pick up each invoice number.
var allocations=await _db.ReceiptAllocations.Where(a=>a.ReceiptId==receiptId).Join(_db.SalesInvoices,a=>a.SalesInvoiceId,si=>si.Id,
(a,si)=>new ReceiptAllocationDto(a.Id,a.SalesInvoiceId,si.InvoiceNumber,a.AllocatedAmount)).ToListAsync(cancellationToken);
// The receipt projection above does not copy ChequeId, so the id is read in a separate query.
long? chequeId=await _db.Receipts.Where(r=>r.Id==receiptId).Select(r=>r.ChequeId).FirstAsync(cancellationToken);
ChequeDto? cheque=chequeId==null?null:await _db.Cheques.Where(c=>c.Id==chequeId.Value).Select(c=>new ChequeDto{Id=c.Id,ChequeNumber=c.ChequeNumber,ChequeDate=c.ChequeDate,BankName=c.BankName,Amount=c.Amount,Status=c.Status.ToString().ToLower(),IsPdc=c.IsPdc}).FirstOrDefaultAsync(cancellationToken);
return new ReceiptWithAllocationsDto(receipt,allocations,cheque);
}

/// <summary>
/// Checks each positive allocation line against the invoice's outstanding balance, then checks the
/// total against the receipt amount. An empty list passes, and a total below the amount leaves the
/// rest of the receipt unallocated.
/// </summary>
private async Task<List<ValidatedAllocation>>ValidateAllocationsAsync(long customerLedgerId,decimal amount,IReadOnlyList<ReceiptAllocationInput>allocations,CancellationToken cancellationToken)
{
var validated=new List<ValidatedAllocation>();decimal sum=0;var perInvoice=new Dictionary<long,decimal>();
foreach(var a in allocations)
{
// Lines of zero or less are dropped without an error, and they are not counted in the total.
if(a.Amount<=0)continue;
var inv=await _outstanding.GetInvoiceOutstandingAsync(a.SalesInvoiceId,cancellationToken);
// The status is compared as the lowercase string "posted", so the outstanding service must report
// it in that form.
if(inv==null||inv.Status!="posted")throw new AccountingException("INVALID_ALLOCATION",$"Invoice #{a.SalesInvoiceId} is not a posted sales invoice.");
if(inv.CustomerLedgerId!=customerLedgerId)throw new AccountingException("INVALID_ALLOCATION",$"Invoice #{a.SalesInvoiceId} does not belong to this customer.");
// The same invoice can appear on two lines. Lines for one invoice are added together before the
// comparison with its outstanding, so two lines of 600 against 1,000 outstanding are rejected.
decimal already=perInvoice.GetValueOrDefault(a.SalesInvoiceId);
// perInvoice holds the amount already taken on earlier lines for this invoice.
if(already+a.Amount>inv.Outstanding)throw new AccountingException("OVER_ALLOCATION",$"Cannot allocate ₹{a.Amount:N2} to invoice #{a.SalesInvoiceId} — only ₹{inv.Outstanding:N2} is outstanding on it.");
perInvoice[a.SalesInvoiceId]=already+a.Amount;
sum+=a.Amount;validated.Add(new ValidatedAllocation(a.SalesInvoiceId,a.Amount));
}
// The total is checked only after every line has passed. For example, lines of 400 and 700 on
// different invoices against a receipt of 1,000 give a sum of 1,100 and are rejected.
if(sum>amount)throw new AccountingException("OVER_ALLOCATION",$"Total allocated (₹{sum:N2}) cannot exceed the receipt amount (₹{amount:N2}).");
return validated;
}

/// <summary>
/// Holds a line that has passed validation; CreateReceiptAsync turns each one into a
/// ReceiptAllocation row.
/// </summary>
private sealed record ValidatedAllocation(long SalesInvoiceId,decimal Amount);
}
