namespace RenreRa.Application.Interfaces;

public interface IPasswordHasher
{
    string Hash(string password);
    /// <summary>The stored hash comes first, the plain password second.</summary>
    bool Verify(string hash, string password);
}
