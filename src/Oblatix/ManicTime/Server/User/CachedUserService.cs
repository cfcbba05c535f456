using Oblatix.ManicTime.Shared.HttpContracts.ServerResults;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.User;

public class ManicTimeUserServiceException(ManicTimeUserServiceError error) : Exception(error.ToString())
{
    public ManicTimeUserServiceError Error { get; } = error;
}

/// <summary>Users kept in memory; this server reads users from the database each time and keeps none.</summary>
public static class CachedUserService
{
    public static Task ClearUser(ServerUser user) => Task.CompletedTask;
}
