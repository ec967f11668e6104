/*
 * Builds the UserDto returned for a User entity, asynchronously.
 */
using RenreRa.Application.DTOs;
using RenreRa.Domain.Entities;

namespace RenreRa.Application.Interfaces;

public interface IUserPresenter
{
    Task<UserDto> PresentAsync(User user, CancellationToken cancellationToken = default);
}
