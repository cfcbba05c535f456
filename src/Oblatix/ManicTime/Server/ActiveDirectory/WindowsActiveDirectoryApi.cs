using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>The directory (Active Directory): the program finds its users through it.</summary>
public interface IActiveDirectoryApi : IWindowsUserFinder;

/// <summary>
/// The domain of this computer, over System.DirectoryServices.AccountManagement. Accounts are
/// found by security id, account name or distinguished name; the directory gives no password hash.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public Task<WindowsUserDetails> GetWindowsUserDetailsAsync(string securityIdOrUsername)
    {
        using var context = new PrincipalContext(ContextType.Domain);
        using var user = UserPrincipal.FindByIdentity(context, securityIdOrUsername) ?? throw new IdentityNotMappedException(securityIdOrUsername);
        return Task.FromResult(Details(user));
    }

    public WindowsUser? Find(string username) => User(IdentityType.SamAccountName, username);

    public WindowsUser? FindBySecurityId(string? securityId) => securityId == null ? null : User(IdentityType.Sid, securityId);

    private static WindowsUser? User(IdentityType identityType, string value)
    {
        using var context = new PrincipalContext(ContextType.Domain);
        using var user = UserPrincipal.FindByIdentity(context, identityType, value);
        return user == null ? null : new WindowsUser(Environment.UserDomainName, user.Sid.Value, true) { Username = user.SamAccountName, Details = Details(user) };
    }

    /// <summary>The supervisor is the account's manager (a distinguished name), where the directory has one.</summary>
    private static WindowsUserDetails Details(UserPrincipal user) =>
        new(user.SamAccountName, user.DisplayName, user.EmailAddress, (user.GetUnderlyingObject() as DirectoryEntry)?.Properties["manager"].Value as string, null);
}
