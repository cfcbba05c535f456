using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>The users' annual leave (the UserLeave table).</summary>
public class AnnualLeaveDatabase(DbDataContext context)
{
    public Task RemoveUserReferenceAsync(int userId, CancellationToken cancellationToken) =>
        context.UserLeave.Where(l => l.UserId == userId).ExecuteDeleteAsync(cancellationToken);

    public async Task<IEnumerable<UserLeave>> GetAllAsync(CancellationToken cancellationToken) =>
        await context.UserLeave.Include(l => l.User).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        context.UserLeave.Where(l => l.Id == id).ExecuteDeleteAsync(cancellationToken);
}
