/*
 * Reads all teams with their members loaded. Saving commits every pending change of the shared
 * context, not just the given team, and then returns the team as it was passed.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamDatabase(DbDataContext context)
{
    public async Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken) =>
        await context.Team.Include(t => t.Members).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return team;
    }
}
