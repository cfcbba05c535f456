using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService;

/// <summary>The user types are the names of the authentication types.</summary>
public static class UserType
{
    public const string ManicTime = AuthenticationType.ManicTime;
    public const string Windows = AuthenticationType.Windows;
}

public enum LicenceLevel
{
    Full,
}

/// <summary>What may be done to a user; <c>UserAllowedOperationsBuilder</c> decides.</summary>
public enum ServerUserOperation
{
    ChangeEmail,
    ResetPassword,
    Lock,
    Unlock,
    Activate,
    Deactivate,
    Delete,
}

public class UserNotFoundException() : Exception("User not found.");

public record GetOrCreateUserResult(bool CreatedNewUser, ServerUser User);

/// <summary>Where a user comes from: this server (by id) or an account given by name.</summary>
public interface IUserSource
{
    string? ServerId { get; }
    int UserId { get; }
    string Username { get; }
    string ServerType { get; }
    int ServerUserId { get; }
    string? ServerIdentifier { get; }
}

/// <summary>An account of the server's own (built-in) sign-in, as a client hands it in.</summary>
public class ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret,
    string? lockSecret, string? passwordResetSecret) : IUserSource
{
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public string UserType => Users.UserType.ManicTime;
    /// <summary>Sign-in looks users up by the lower-case username.</summary>
    public string? UserKey => Username?.ToLowerInvariant();
    public string? ServerId { get; init; }
    public int UserId { get; init; }
    public string ServerType => UserType;
    public int ServerUserId => UserId;
    public string? ServerIdentifier => ServerId;

    /// <summary>The username of a built-in account is its e-mail address.</summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;
}

/// <summary>
/// Changes for IUserDatabase.UpdateUserAsync: a null value leaves the stored one, except that the
/// supervisor and the primary team, once set, are written even when null (which clears them).
/// </summary>
public class UserChanges
{
    private string? _supervisedBy;
    private int? _primaryTeamId;
    public string? Username { get; set; }
    public string? FullName { get; set; }
    public string? EmailAddress { get; set; }
    public bool SupervisedBySet { get; private set; }
    public string? SupervisedBy { get => _supervisedBy; set { _supervisedBy = value; SupervisedBySet = true; } }
    public string? PasswordHash { get; set; }
    public bool SetDatePasswordWasChanged { get; set; }
    public bool PrimaryTeamIdSet { get; private set; }
    public int? PrimaryTeamId { get => _primaryTeamId; set { _primaryTeamId = value; PrimaryTeamIdSet = true; } }
}

/// <summary>A directory account; made by a finder it holds its details, made by key it asks the directory.</summary>
public class WindowsUser(string domain, string userKey, bool loadDetails)
{
    /// <summary>The directory that the program registered; set at start.</summary>
    public static IWindowsUserFinder? Finder { get; set; }

    public string Domain { get; } = domain;
    public string UserKey { get; } = userKey;
    public bool LoadDetails { get; } = loadDetails;
    public string? Username { get; init; }
    public WindowsUserDetails? Details { get; init; }

    public Task<WindowsUserDetails?> GetUserDetailsAsync() => Task.FromResult(LoadDetails ? Details ?? Finder?.FindBySecurityId(UserKey)?.Details : null);

    public Task<WindowsUserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => GetUserDetailsAsync();
}

/// <summary>
/// Reversible protection of user secrets: AES with the server's data-protection key and vector,
/// deterministic, so that a freshly protected secret equals the stored one. Base64 text.
/// </summary>
public static class SecretProtector
{
    private static byte[] _key = [], _vector = [];

    public static void UseKey(byte[] key, byte[] vector) => (_key, _vector) = (key, vector);

    public static string Protect(string secret)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(secret), _vector));
    }

    public static string Unprotect(string protectedSecret)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(protectedSecret), _vector));
    }

    public static string GetMD5Hash(string value) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
}
