using System.Security.Claims;
using System.Security.Cryptography;
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

/// <summary>A directory account's details; Name and Email are FullName and EmailAddress.</summary>
public record WindowsUserDetails(string Username, string? FullName, string? EmailAddress, string? Supervisor, string? PasswordHash)
{
    public string? Name => FullName;
    public string? Email => EmailAddress;
}

/// <summary>The directory (Active Directory): accounts by security id or username.</summary>
public interface IWindowsUserFinder
{
    /// <summary>Throws IdentityNotMappedException for an unknown account.</summary>
    Task<WindowsUserDetails> GetWindowsUserDetailsAsync(string securityIdOrUsername);

    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string? securityId);
}

/// <summary>The user that work runs for: the user, what it may do and its settings scope.</summary>
public class UserContext(ServerUser user, AuthorizationToken token, SettingsScope settingsScope)
{
    public ServerUser User { get; } = user;
    public AuthorizationToken Token { get; } = token;
    public SettingsScope SettingsScope { get; } = settingsScope;
    public int UserId => User.Id;
    public string UserIdentification => User.Username;
}

public interface IUserContextScopeFactory
{
    /// <summary>The innermost context made by Create, else the signed-in user of the request.</summary>
    UserContext UserContextScope { get; }

    /// <summary>Runs the following work for the given user until disposed.</summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory(IHttpContextAccessor httpContextAccessor, IAuthorizationTokenAccessor tokenAccessor) : IUserContextScopeFactory
{
    private UserContext? _current;

    public UserContext UserContextScope => _current ?? FromRequest();

    public IDisposable Create(UserContext userContext)
    {
        var previous = _current;
        _current = userContext;
        return new Restore(() => _current = previous);
    }

    private UserContext FromRequest()
    {
        var principal = httpContextAccessor.HttpContext?.User;
        int.TryParse(principal?.FindFirstValue(ClaimTypes.NameIdentifier), out var userId);
        var user = new ServerUser { Id = userId, Username = principal?.Identity?.Name ?? "" };
        return new UserContext(user, tokenAccessor.Token, SettingsScopes.User(userId));
    }

    private class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

/// <summary>
/// The one rule for what the current user may do to a user. Built-in accounts have passwords
/// and lock secrets of the server's own; nobody locks, deactivates or deletes himself; an archived
/// user is activated only while the licence has a free seat.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool countTowardsLicenceCount)
{
    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var builtIn = user.UserType == UserType.ManicTime;
        var self = user.Id == currentUserId;
        if (builtIn || user.UserType == UserType.Windows)
            yield return ServerUserOperation.ChangeEmail;
        if (builtIn && authenticationType == AuthenticationType.ManicTime)
            yield return ServerUserOperation.ResetPassword;
        if (builtIn && user.LockSecret == null && !self)
            yield return ServerUserOperation.Lock;
        if (builtIn && user.LockSecret != null)
            yield return ServerUserOperation.Unlock;
        if (user.Archived && countTowardsLicenceCount)
            yield return ServerUserOperation.Activate;
        if (!user.Archived && !self)
            yield return ServerUserOperation.Deactivate;
        if (!self)
            yield return ServerUserOperation.Delete;
    }
}

/// <summary>The operations of many users, one user at a time through the one-user rule.</summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user) => userBuilder.GetAllowedOperations(user);
}
