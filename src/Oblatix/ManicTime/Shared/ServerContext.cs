/*
 * Keeps the server's settings in a static slot that stays null until the start sets it.
 * ServerAppSettings reads configuration and calls the user-limit delegate on each access, so
 * neither value is cached.
 */
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared;

public interface IAppSettings
{
    TimeSpan PasswordResetExpiresIn { get; }

    int NumberOfUsersLimit { get; }
}

/// <summary>
/// The server's settings, set at the start.
/// </summary>
public static class ServerContext
{
    public static IAppSettings AppSettings { get; set; } = null!;
}

public class ServerAppSettings : IAppSettings
{
    private readonly IConfiguration _configuration;
    private readonly Func<int> _numberOfUsersLimit;

    public ServerAppSettings(IConfiguration configuration, Func<int> numberOfUsersLimit)
    {
        _configuration = configuration;
        _numberOfUsersLimit = numberOfUsersLimit;
    }

    /// <summary>
    /// When the setting is missing the lifetime is one day ("1.00:00:00"). A value that
    /// TimeSpan.Parse can't read throws on each access.
    /// </summary>
    public TimeSpan PasswordResetExpiresIn => TimeSpan.Parse(_configuration["PasswordResetExpiresIn"] ?? "1.00:00:00");

    public int NumberOfUsersLimit => _numberOfUsersLimit();
}
