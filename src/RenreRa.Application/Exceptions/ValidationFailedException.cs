namespace RenreRa.Application.Exceptions;

/// <summary>Input failed validation; Errors maps a field key to its message and is empty when only a message is given.</summary>
public sealed class ValidationFailedException : Exception
{
    public ValidationFailedException(string message, Dictionary<string, string> errors) : base(message) => Errors = errors;

    public ValidationFailedException(Dictionary<string, string> errors) : this("The given data was invalid", errors) { }

    public ValidationFailedException(string message) : this(message, new Dictionary<string, string>()) { }

    public IReadOnlyDictionary<string, string> Errors { get; }
}
