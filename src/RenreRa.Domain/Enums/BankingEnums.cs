/*
 * Bank reconciliation and cheque states, stored as text by the context's enum rule.
 */
namespace RenreRa.Domain.Enums;

public enum BankStatementLineStatus { Unmatched, Suggested, Matched, ManuallyMatched, Excluded, Unlinked }

public enum MatchConfidence { High, Low }

public enum ChequeDirection { Received, Issued }

public enum ChequeStatus { Received, Issued, Deposited, Cleared, Bounced, Cancelled }
