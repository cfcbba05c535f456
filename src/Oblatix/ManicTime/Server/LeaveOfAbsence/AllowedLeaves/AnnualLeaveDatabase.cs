using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The users' annual leave (the UserLeave table). Its rows hang on the user row in the context, so
/// they are removed through the context: removing the user later must not find them already gone.
/// </summary>
public class AnnualLeaveDatabase(DbDataContext context)
{
    public Task RemoveUserReferenceAsync(int userId, CancellationToken cancellationToken) =>
        RemoveAsync(context.UserLeave.Where(l => l.UserId == userId), cancellationToken);

    public async Task<IEnumerable<UserLeave>> GetAllAsync(CancellationToken cancellationToken) =>
        await context.UserLeave.Include(l => l.User).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        RemoveAsync(context.UserLeave.Where(l => l.Id == id), cancellationToken);

    private Task RemoveAsync(IQueryable<UserLeave> leaves, CancellationToken cancellationToken)
    {
        context.UserLeave.RemoveRange(leaves);
        return context.SaveChangesAsync(cancellationToken);
    }
}
