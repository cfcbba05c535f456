/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. The
 * caller needs the EditTimelines operation. The source is looked up by key and its owner's server
 * tag timeline is found, and merging a timeline into itself is rejected. Tags are imported with
 * TagMode.Add under a lock on the target. After that lock is released, the source is locked and
 * deleted, so if the import fails the source is never deleted.
 */
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(
           string sourceTimelineKey,
           CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // This first read uses CancellationToken.None, so cancelling the request doesn't stop
            // it. Every later call passes the caller's token.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
                .ConfigureAwait(false);
            // A missing source throws NotFoundException, while the two later checks throw
            // OperationValidationException.
            if (sourceTimeline == null)
                throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");

            var serverTagTimeline =
                await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
                    .ConfigureAwait(false);

            if (serverTagTimeline == null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Without this check the import would copy a timeline into itself and the delete would
            // then remove it.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // The lock waits up to 10 seconds, and the using block releases it whether the import
            // finishes or throws.
            using (await _timelineLockService.LockTimelineForUpdateAsync(
                       serverTagTimeline.TimelineKey,
                       TimeSpan.FromSeconds(10),
                       cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(
                    serverTagTimeline,
                    sourceTimeline,
                    TagMode.Add,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // The source's lock is taken only after the target's lock is released, so the two are
            // never held at the same time.
            using (await _timelineLockService.LockTimelineForUpdateAsync(
                       sourceTimeline.TimelineKey,
                       TimeSpan.FromSeconds(10),
                       cancellationToken).ConfigureAwait(false))
            {
                // The deletion records a reason text that names the merge.
                await _timelineService.DeleteTimelineAsync(
                    sourceTimeline.TimelineKey,
                    "Merged into server tag timeline",
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
