/*
 * A message-only exception for an operation the caller is not permitted to perform.
 */
namespace RenreRa.Application.Exceptions;

public sealed class ForbiddenException(string message) : Exception(message);
