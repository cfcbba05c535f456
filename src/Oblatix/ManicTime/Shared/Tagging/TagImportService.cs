using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// The imported tags are added to the target's tags.
    /// </summary>
    Add,
}

/// <summary>
/// Copies the tags of one timeline into another.
/// </summary>
public class TagImportService
{
    private readonly DbDataContext _context;

    public TagImportService(DbDataContext context)
    {
        _context = context;
    }

    public async Task ImportFromTimelineAsync(UserTimeline target, UserTimeline source, TagMode mode, CancellationToken cancellationToken = default)
    {
        var tags = await _context.TimelineTag.Where(t => t.TimelineId == source.Id).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        _context.TimelineTag.AddRange(tags.Select(t => new TimelineTag { TimelineId = target.Id, Tag = t.Tag }));
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
