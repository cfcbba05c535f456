/*
 * Looks up a timeline by key, and deletes timelines either singly by key, with a reason, or all of
 * one user's.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<UserTimeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default);

    Task DeleteTimelinesOfUserAsync(int userId, CancellationToken cancellationToken);
}
