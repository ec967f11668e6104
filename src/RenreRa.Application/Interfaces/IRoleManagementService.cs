/*
 * Contract for listing roles and finding one role by id.
 */
using RenreRa.Application.DTOs;

namespace RenreRa.Application.Interfaces;

public interface IRoleManagementService
{
    Task<IReadOnlyList<RoleDto>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>Throws NotFoundException for an unknown id.</summary>
    Task<RoleDto> FindAsync(long id, CancellationToken cancellationToken = default);
}
