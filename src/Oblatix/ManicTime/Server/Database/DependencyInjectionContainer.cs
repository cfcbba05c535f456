using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// Hands the caller's current context (one per lifetime scope) to a piece of work. The context is
/// never disposed here: work done in several calls is saved together, and a query returned from
/// one call can be enumerated after it.
/// </summary>
public class DependencyInjectionContainer(DbAdminDataContext context)
{
    public T WithDbDataContext<T>(Func<DbDataContext, T> work) => work(context);

    public Task<T> WithDbDataContextAsync<T>(Func<DbDataContext, Task<T>> work) => work(context);

    public Task WithDbDataContextAsync(Func<DbDataContext, Task> work) => work(context);

    public Task WithDbAdminDataContextAsync(Func<DbAdminDataContext, Task> work) => work(context);
}

public static class DbDataContextExtensions
{
    /// <summary>Deletes the query's rows in the database at once (EF Core's ExecuteDeleteAsync).</summary>
    public static Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken) =>
        query.ExecuteDeleteAsync(cancellationToken);

    /// <summary>The users that an account handed in names: by its key or by its username as e-mail.</summary>
    public static IQueryable<ServerUser> GetServerUser(this DbDataContext context, ManicTimeUser user) =>
        context.ServerUser.Where(u => u.UserKey == user.UserKey || u.Email == user.Username);
}
