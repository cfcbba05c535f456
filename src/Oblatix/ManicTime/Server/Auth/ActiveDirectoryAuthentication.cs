using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Auth;

/// <summary>Sign-in through the directory: its users' type and the domains of the setting ActiveDirectory:Domains.</summary>
public class ActiveDirectoryAuthentication(IConfiguration configuration)
{
    public string AuthenticationName => UserType.Windows;

    public IEnumerable<string> Domains => configuration.GetSection("ActiveDirectory:Domains").Get<string[]>() ?? [];
}
