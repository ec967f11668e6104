/*
 * Three message-only exception types that let callers tell apart the reasons a sign-in attempt is
 * refused.
 */
namespace RenreRa.Application.Exceptions;

public sealed class InvalidCredentialsException(string message) : Exception(message);

public sealed class AccountInactiveException(string message) : Exception(message);

public sealed class AccountLockedException(string message) : Exception(message);
