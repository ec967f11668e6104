namespace RenreRa.Application.Interfaces;

/// <summary>The signed-in user of the current request; UserId is null and HasPermission false when anonymous.</summary>
public interface ICurrentUser
{
    long? UserId { get; }
    bool HasPermission(string permission);
}
