namespace RenreRa.Application.DTOs.Banking;

/// <summary>One statement row read through a BankColumnMapping; TxnDate is null when the date could not be read.</summary>
public sealed record MappedStatementRow(DateOnly? TxnDate, DateOnly? ValueDate, string? Description, string Reference, decimal Debit, decimal Credit, decimal? Balance);
