/*
 * Declares administration of user accounts: list, find, create, update, delete and reset a
 * password, each change taking a nullable actor id. ChangeOwnPasswordAsync instead takes the
 * user's current password and no actor, since the user acts on their own account.
 */
using RenreRa.Application.DTOs;

namespace RenreRa.Application.Interfaces;

public interface IUserManagementService
{
    Task<IReadOnlyList<UserDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<UserDto> FindAsync(long id, CancellationToken cancellationToken = default);
    Task<UserDto> CreateAsync(CreateUserRequest request, long? actorId, CancellationToken cancellationToken = default);
    Task<UserDto> UpdateAsync(long id, UpdateUserRequest request, long? actorId, CancellationToken cancellationToken = default);
    Task DeleteAsync(long id, long? actorId, CancellationToken cancellationToken = default);
    Task ResetPasswordAsync(long id, string newPassword, long? actorId, CancellationToken cancellationToken = default);
    Task ChangeOwnPasswordAsync(long userId, string currentPassword, string newPassword, CancellationToken cancellationToken = default);
}
