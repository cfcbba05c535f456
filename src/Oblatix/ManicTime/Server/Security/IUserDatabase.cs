/*
 * Reads and writes users in the ServerUser table through the scope's DbDataContext. Queries read
 * directly from the database, while updates and locks load the row, change it and save it.
 * SaveAsync chooses between inserting, attaching, and copying values onto an already tracked row.
 * Lookups by id or username skip archived users. For an unknown id, the update, lock and delete
 * methods do nothing.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task<IEnumerable<ServerUser>> GetAllUsersAsync(CancellationToken cancellationToken);

    /// <summary>An active user is one that is not archived (a locked user is active).</summary>
    Task<ServerUser?> GetActiveUserByIdAsync(int userId, CancellationToken cancellationToken);

    /// <summary>The active user with this username.</summary>
    Task<ServerUser?> GetActiveUserByIdentifierAsync(string identifier, CancellationToken cancellationToken);

    Task UpdateUserAsync(int userId, UserChanges changes, CancellationToken cancellationToken);

    /// <summary>Locks the user with a new protected lock secret.</summary>
    Task LockUserAsync(int userId, DateTimeOffset lockedDate, CancellationToken cancellationToken);

    Task DeleteUserAsync(int userId, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// The users of the ServerUser table.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly DbDataContext _context;
    private readonly TokenGenerator _tokenGenerator;

    public UserDatabase(DbDataContext context, TokenGenerator tokenGenerator)
    {
        _context = context;
        _tokenGenerator = tokenGenerator;
    }

    /// <summary>
    /// Each filter applies only when it is set, and the filters combine with AND; with neither set,
    /// every user is returned. For example, UserIds [3, 5] with a UserType keeps only those of the
    /// two users whose type and UserKey match the query. An empty UserIds list matches no user.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        IQueryable<ServerUser> users = _context.ServerUser;
        if (query.UserIds != null)
            users = users.Where(u => query.UserIds.Contains(u.Id));
        if (query.UserType != null)
            users = users.Where(u => u.UserType == query.UserType && u.UserKey == query.UserKey);
        return await users.ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An id of 0 means a new row, which Add inserts; the Id != 0 check stops new users from
    /// matching each other. An untracked id is attached by Update with every property marked
    /// modified. If a different instance with the same id is already tracked, its values are copied
    /// instead, because attaching a second instance with a tracked key fails. The passed instance
    /// is returned, not the tracked one.
    /// </summary>
    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The service-level methods return changed copies: their values go onto the tracked row.
        var tracked = _context.ChangeTracker.Entries<ServerUser>().FirstOrDefault(e => e.Entity.Id == user.Id && user.Id != 0);
        if (user.Id == 0)
            _context.ServerUser.Add(user);
        else if (tracked == null)
            _context.ServerUser.Update(user);
        else if (tracked.Entity != user)
            tracked.CurrentValues.SetValues(user);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return user;
    }

    public async Task<IEnumerable<ServerUser>> GetAllUsersAsync(CancellationToken cancellationToken) =>
        await _context.ServerUser.ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public Task<ServerUser?> GetActiveUserByIdAsync(int userId, CancellationToken cancellationToken) =>
        _context.ServerUser.FirstOrDefaultAsync(u => u.Id == userId && !u.Archived, cancellationToken);

    public Task<ServerUser?> GetActiveUserByIdentifierAsync(string identifier, CancellationToken cancellationToken) =>
        _context.ServerUser.FirstOrDefaultAsync(u => u.Username == identifier && !u.Archived, cancellationToken);

    /// <summary>
    /// A null field keeps the stored value, so Username, DisplayName, Email and Password cannot be
    /// cleared this way. SupervisedBy and PrimaryTeamId use Set flags and can be set to null. For
    /// example, FullName "Ann" with every other field null changes only DisplayName.
    /// </summary>
    public async Task UpdateUserAsync(int userId, UserChanges changes, CancellationToken cancellationToken)
    {
        var user = await _context.ServerUser.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken).ConfigureAwait(false);
        if (user == null)
            return;
        user.Username = changes.Username ?? user.Username;
        user.DisplayName = changes.FullName ?? user.DisplayName;
        user.Email = changes.EmailAddress ?? user.Email;
        if (changes.SupervisedBySet)
            user.SupervisedBy = changes.SupervisedBy;
        user.Password = changes.PasswordHash ?? user.Password;
        if (changes.SetDatePasswordWasChanged)
            user.PasswordChangedDate = DateTime.UtcNow;
        if (changes.PrimaryTeamIdSet)
            user.PrimaryTeamId = changes.PrimaryTeamId;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task LockUserAsync(int userId, DateTimeOffset lockedDate, CancellationToken cancellationToken)
    {
        var user = await _context.ServerUser.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken).ConfigureAwait(false);
        if (user == null)
            return;
        // TokenGenerator returns 32 random bytes as 64 hex characters, and SecretProtector needs
        // the key that Program sets at startup.
        user.LockSecret = SecretProtector.Protect(_tokenGenerator.Generate());
        user.LockedDate = lockedDate;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        // RemoveRange loads the matching rows and deletes them through the change tracker; if
        // nothing matches, nothing is deleted.
        _context.ServerUser.RemoveRange(_context.ServerUser.Where(u => u.Id == userId));
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => DeleteUserAsync(userId, cancellationToken);
}
