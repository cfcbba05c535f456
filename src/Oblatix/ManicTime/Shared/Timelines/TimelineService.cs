/*
 * Reads and deletes rows of the UserTimeline table through the database context. Both delete paths
 * share one helper that takes a filter, marks the matching timelines' tags and then the timelines
 * themselves, and saves both in one SaveChanges call. Only the delete by key logs.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The timelines of the UserTimeline table; deleting a timeline deletes its tags too.
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly DbDataContext _context;
    private readonly ILogger<TimelineService> _logger;

    public TimelineService(DbDataContext context, ILogger<TimelineService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public Task<UserTimeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        _context.UserTimeline.FirstOrDefaultAsync(t => t.TimelineKey == timelineKey, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default)
    {
        await DeleteAsync(t => t.TimelineKey == timelineKey, cancellationToken).ConfigureAwait(false);
        // The log comes after the save, so a delete that throws logs nothing.
        _logger.LogInformation("Timeline {TimelineKey} deleted: {Reason}", timelineKey, reason);
    }

    public Task DeleteTimelinesOfUserAsync(int userId, CancellationToken cancellationToken) =>
        DeleteAsync(t => t.UserId == userId, cancellationToken);

    private async Task DeleteAsync(Expression<Func<UserTimeline, bool>> timelines, CancellationToken cancellationToken)
    {
        // This stays a query, not a list: it is composed into the tag filter below, so the tags
        // are picked by the same filter as the timelines.
        var ids = _context.UserTimeline.Where(timelines).Select(t => t.Id);
        _context.TimelineTag.RemoveRange(_context.TimelineTag.Where(t => ids.Contains(t.TimelineId)));
        _context.UserTimeline.RemoveRange(_context.UserTimeline.Where(timelines));
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
