namespace RenreRa.Domain.Enums;

public enum AccountNature { Asset, Liability, Equity, Income, Expense }

/// <summary>Debit = 0 (some queries compare the number).</summary>
public enum BalanceType { Debit, Credit }

/// <summary>Expense = 5 (AnalyticsService.PeriodSummary compares the number).</summary>
public enum LedgerType { Customer, Supplier, Bank, Cash, Income, Expense, TaxOutput, General }

/// <summary>Draft = 0, Posted = 1 (several queries compare the number).</summary>
public enum VoucherStatus { Draft, Posted, Cancelled }

/// <summary>Draft = 0, Posted = 1.</summary>
public enum ReceiptPaymentStatus { Draft, Posted, Cancelled, Bounced }

public enum CreditLimitPolicy { None, Warn, HardBlock }

public enum RecurringJournalFrequency { Monthly }

public enum BankAccountType { Savings, Current, Overdraft, CashCredit }

public enum GstRegistrationType { Regular, Composition, Unregistered, Consumer }

public enum TaxCategory { Taxable, Exempt, NilRated, NonGst }

public enum UserStatus { Active, Suspended, Deactivated }
