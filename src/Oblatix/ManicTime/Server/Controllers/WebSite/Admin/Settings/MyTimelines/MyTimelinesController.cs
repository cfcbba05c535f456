/*
 * Serves the admin list of every user's timelines and lets an authorised caller merge or delete
 * one. GetTimelines loads all timelines and all usernames into memory and marks which timelines
 * can be merged into their owner's server tag timeline. Merging is handed to
 * MyTimelinesControllerService and deleting to ITimelineService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Route("ui-api/myTimelines")]
[Authorize]
public class MyTimelinesController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly DbDataContext _context;
    private readonly ITimelineService _timelineService;
    private readonly MyTimelinesControllerService _myTimelinesControllerService;

    public MyTimelinesController(IAuthorizationTokenAccessor authorizationTokenAccessor, DbDataContext context,
        ITimelineService timelineService, MyTimelinesControllerService myTimelinesControllerService)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _context = context;
        _timelineService = timelineService;
        _myTimelinesControllerService = myTimelinesControllerService;
    }

    /// <summary>
    /// Every timeline; a timeline can be merged when it is not a server tag timeline and its owner
    /// has one.
    /// </summary>
    [HttpGet]
    [Route("")]
    public async Task<TimelineViewModel[]> GetTimelines(CancellationToken cancellationToken)
    {
        // A caller without EditTimelines is refused here, before any data is read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        var timelines = await _context.UserTimeline.ToArrayAsync(cancellationToken);
        // Maps user Id to username; a timeline whose owner has no user row gets a null Username.
        var usernames = await _context.ServerUser.ToDictionaryAsync(u => u.Id, u => u.Username, cancellationToken);
        // Owners that have a server tag timeline. Example: user 5 owns a server tag timeline and
        // timeline A, and user 7 owns only timeline B; A can be merged, while B and the server tag
        // timeline cannot.
        var serverTagOwners = timelines.Where(t => t.SchemaName == ServerTagTimelineService.SchemaName).Select(t => t.UserId).ToHashSet();
        return timelines.Select(t => new TimelineViewModel
        {
            Username = usernames.GetValueOrDefault(t.UserId),
            TimelineKey = t.TimelineKey,
            SchemaName = t.SchemaName,
            DisplayName = t.DisplayName,
            UpdatedUtcTime = t.UpdatedUtcTime,
            CurrentChangeId = t.CurrentChangeId,
            Version = t.Version,
            DeviceDisplayName = t.DeviceDisplayName,
            CanDelete = true,
            CanMerge = t.SchemaName != ServerTagTimelineService.SchemaName && serverTagOwners.Contains(t.UserId),
        }).ToArray();
    }

    [HttpPost]
    [Route("merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken) =>
        _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);

    [HttpDelete]
    [Route("")]
    public Task Delete(string timelineKey, CancellationToken cancellationToken)
    {
        // Delete checks EditTimelines itself before handing the key to the timeline service with a
        // fixed reason text.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        return _timelineService.DeleteTimelineAsync(timelineKey, "Deleted from the timeline list", cancellationToken);
    }
}
