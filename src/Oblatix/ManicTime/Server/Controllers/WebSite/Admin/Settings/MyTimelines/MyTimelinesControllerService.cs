/*
 * Merges a user's timeline into that owner's server tag timeline, then deletes the source. The
 * source is looked up by key and the target by the source's owner. The merge is refused when
 * either is missing or both are the same timeline. Tags are imported under both timeline locks,
 * and the source is deleted while its own lock is still held. The module registers the service
 * once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Module = Autofac.Module;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;

        private readonly ServerTagTimelineService _serverTagTimelineService;

        private readonly TagImportService _tagImportService;

        private readonly TimelineLockService _timelineLockService;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        /// <summary>
        /// Needs the EditTimelines right.
        /// </summary>
        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // This lookup ignores the caller's token, so a cancel cannot stop it; later steps do
            // honor the token.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);

            if (sourceTimeline == null)
            {
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
            }

            // The target is chosen by the source's owner, so the tags stay with the same user.
            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

            if (serverTagTimeline == null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Merging a timeline into itself would import its own tags and then delete it.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // The source is locked from before the import until it is deleted, so nothing written to
            // it in between is lost; the target is locked while importing. Each lock waits at most
            // 10 seconds.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                // Locks are taken source first, then target. If the target lock times out, the
                // source lock is released by its using block.
                using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                {
                    // Tags are imported from the source in TagMode.FromAddon.
                    await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.FromAddon, cancellationToken).ConfigureAwait(false);
                }

                // The target lock is already released here. An exception from the import skips
                // this delete, so the source stays.
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // One instance per lifetime scope, shared within that scope.
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
