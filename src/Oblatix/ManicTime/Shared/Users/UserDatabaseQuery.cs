namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users a database read returns; each With… narrows the query further.
/// </summary>
public record UserDatabaseQuery(int[]? UserIds = null, string? UserType = null, string? UserKey = null)
{
    public static readonly UserDatabaseQuery All = new();

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
}
