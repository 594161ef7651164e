using Oblatix.ManicTime.Server.Settings;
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
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var __ProfiledScope = Profiler.Task("UserService.ForgetPasswordAsync", null);
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            var edited = serverUser.ForgetPassword(TripleDesCrypto.EncryptString(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

            return await _userDatabase.SaveAsync(edited, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var timeline in timelines.Where(x => x.Owner?.UserId == userId))
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var globalAppSettingsUpdater = "OpenIdConnect" == snapshot.AuthenticationType() && snapshot.MultitenancyEnabled() ? await _globalAppSettings.GetUpdaterAsync() : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            using var _ = globalAppSettingsUpdater;

            var allCustomWorkTime = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
            var invalidCustomWorkTimes = allCustomWorkTime.Where(cwt => cwt.Users.Any(user => user.UserId == userId)).ToArray();

            if (invalidCustomWorkTimes.Any())
            {
                allCustomWorkTime.RemoveRange(invalidCustomWorkTimes);
                globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(allCustomWorkTime);
                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using var __ProfiledScope = Profiler.Task("UserService.Delete", null);
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null || serverUser.Deleted)
            {
                return;
            }

            var edited = serverUser.Delete();

            var savedUser = await _userDatabase.SaveAsync(edited, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            await RemoveAllUserReferencesAsync(savedUser, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
