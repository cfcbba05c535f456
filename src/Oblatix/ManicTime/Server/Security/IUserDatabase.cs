using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
}

/// <summary>
/// The users of the ServerUser table.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly DbDataContext _context;

    public UserDatabase(DbDataContext context)
    {
        _context = context;
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        IQueryable<ServerUser> users = _context.ServerUser;
        if (query.UserIds != null)
            users = users.Where(u => query.UserIds.Contains(u.Id));
        if (query.UserType != null)
            users = users.Where(u => u.UserType == query.UserType && u.UserKey == query.UserKey);
        return await users.ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.Id == 0)
            _context.ServerUser.Add(user);
        else if (_context.Entry(user).State == EntityState.Detached)
            _context.ServerUser.Update(user);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return user;
    }
}
