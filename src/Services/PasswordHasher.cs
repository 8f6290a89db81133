/*
 * Hashes and checks passwords with BCrypt, which stores its random salt inside the returned hash
 * string.
 */
using MeldaLix.Application.Common.Interfaces;

namespace MeldaLix.Infrastructure.Services;

public class PasswordHasher : IPasswordHasher
{
    public string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password);
    public bool Verify(string password, string hash) => BCrypt.Net.BCrypt.Verify(password, hash);
}
