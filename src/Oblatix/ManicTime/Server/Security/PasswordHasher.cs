/*
 * Wraps ASP.NET Core Identity's hasher without a user object. Verification fails on a null stored
 * hash, while a rehash-needed result still counts as success.
 */
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    public bool VerifyPassword(string hashedPassword, string password) =>
        hashedPassword != null && _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
}
