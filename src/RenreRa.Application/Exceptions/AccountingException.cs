namespace RenreRa.Application.Exceptions;

/// <summary>A business-rule failure; Code is a stable machine-readable key, Message is shown to the user.</summary>
public sealed class AccountingException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
