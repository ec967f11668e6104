/*
 * Builds its message from the entity and id, so ("Ledger", 42) gives "Ledger #42 was not found."
 */
namespace RenreRa.Application.Exceptions;

public sealed class NotFoundException(string entity, long id) : Exception($"{entity} #{id} was not found.");
