/*
 * Marks a user as deleted and clears what points at them. DeleteAsync loads the user by id, saves
 * a deleted copy, then removes the user's references using the saved record.
 * DeleteUserTimelinesAsync deletes each timeline whose owner has the given user id.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Loads every timeline and filters by owner in memory. A timeline without an owner is
        /// skipped, because the null-conditional yields null, which never equals userId.
        /// </summary>
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var timeline in timelines.Where(x => x.Owner?.UserId == userId))
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.Delete", null);
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if the id query returns more than one user.
            var serverUser = serverUsers.SingleOrDefault();

            // An unknown or already deleted user returns without error, so repeated calls change
            // nothing.
            if (serverUser == null || serverUser.Deleted)
            {
                return;
            }

            var edited = serverUser.Delete();

            var savedUser = await _userDatabase.SaveAsync(edited, cancellationToken).ConfigureAwait(false);

            // Runs only after the deletion is saved, and uses the record returned by SaveAsync.
            await RemoveAllUserReferencesAsync(savedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
