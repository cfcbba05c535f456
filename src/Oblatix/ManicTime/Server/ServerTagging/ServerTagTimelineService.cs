using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Finds a user's server tag timeline: the user's timeline with the server tag schema.
/// </summary>
public class ServerTagTimelineService
{
    public const string SchemaName = "ServerTags";

    private readonly DbDataContext _context;

    public ServerTagTimelineService(DbDataContext context)
    {
        _context = context;
    }

    public Task<UserTimeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        _context.UserTimeline.FirstOrDefaultAsync(t => t.UserId == ownerId && t.SchemaName == SchemaName, cancellationToken);
}
