using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

public interface IDbDataContext
{
    DbSet<ServerUser> ServerUser { get; }
}

/// <summary>
/// The server's database, one SQLite file under the data directory.
/// </summary>
public class DbDataContext : DbContext, IDbDataContext
{
    public DbDataContext(DbContextOptions options) : base(options)
    {
    }

    public DbSet<ServerUser> ServerUser { get; set; }

    public DbSet<ServerRoleMember> ServerRoleMember { get; set; }

    public DbSet<UserTimeline> UserTimeline { get; set; }

    public DbSet<TimelineTag> TimelineTag { get; set; }
}

/// <summary>
/// The same context under the name the administrative code uses.
/// </summary>
public class DbAdminDataContext : DbDataContext
{
    public DbAdminDataContext(DbContextOptions options) : base(options)
    {
    }
}

public class ServerRoleMember
{
    public int Id { get; set; }
    public string RoleName { get; set; } = "";
    public int UserId { get; set; }
}

public class UserTimeline
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int OwnerId => UserId;
    public string TimelineKey { get; set; } = "";
    public string SchemaName { get; set; } = "";
    public string? DisplayName { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string? Version { get; set; }
    public string? DeviceDisplayName { get; set; }
}
