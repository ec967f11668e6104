/*
 * TDS deductee kinds and deduction states.
 */
namespace RenreRa.Domain.Enums;

public enum TdsDeducteeType { Individual, Company }

public enum TdsDeductionStatus { Deducted, Deposited }
