using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted password hashes (PBKDF2, as ASP.NET Core Identity makes them).
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(this, password);

    public bool VerifyPassword(string passwordHash, string password) =>
        _hasher.VerifyHashedPassword(this, passwordHash, password) != PasswordVerificationResult.Failed;

    /// <summary>Prepares for a directory password hash; this hasher computes hashes when asked and keeps none.</summary>
    public Task PrehashPasswordAsync(string? passwordHash, CancellationToken cancellationToken) => Task.CompletedTask;
}
