// Stand-in for the directory (Active Directory) on systems other than Windows, which can't reach it: the accounts are
// read from the JSON file named by the setting ActiveDirectory:UsersFile, a list of
// { "Sid", "Username", "FullName", "Email", "Supervisor", "PasswordHash", "Domain" }.
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class FileWindowsUserFinder(IConfiguration configuration) : IWindowsUserFinder
{
    public record Account(string Sid, string Username, string? FullName, string? Email, string? Supervisor, string? PasswordHash, string? Domain);

    public Task<WindowsUserDetails> GetWindowsUserDetailsAsync(string securityIdOrUsername)
    {
        var account = Accounts().FirstOrDefault(a => a.Sid == securityIdOrUsername || a.Username.Equals(securityIdOrUsername, StringComparison.OrdinalIgnoreCase))
                      ?? throw NotMapped();
        return Task.FromResult(Details(account));
    }

    public WindowsUser? Find(string username) => User(Accounts().FirstOrDefault(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase)));

    public WindowsUser? FindBySecurityId(string? securityId) => User(Accounts().FirstOrDefault(a => a.Sid == securityId));

    /// <summary>
    /// The directory's "no such account". Off Windows its constructors throw
    /// PlatformNotSupportedException, so the exception is made without running one.
    /// </summary>
    private static IdentityNotMappedException NotMapped() =>
        (IdentityNotMappedException)RuntimeHelpers.GetUninitializedObject(typeof(IdentityNotMappedException));

    private Account[] Accounts() => configuration["ActiveDirectory:UsersFile"] is { } file && File.Exists(file)
        ? JsonConvert.DeserializeObject<Account[]>(File.ReadAllText(file)) ?? []
        : [];

    private static WindowsUser? User(Account? account) =>
        account == null ? null : new WindowsUser(account.Domain ?? "", account.Sid, true) { Username = account.Username, Details = Details(account) };

    private static WindowsUserDetails Details(Account account) =>
        new(account.Username, account.FullName, account.Email, account.Supervisor, account.PasswordHash);
}
