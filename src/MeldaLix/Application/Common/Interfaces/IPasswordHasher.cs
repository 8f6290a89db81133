/*
 * Declares hashing a password and checking a plain password against a stored hash.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
}
