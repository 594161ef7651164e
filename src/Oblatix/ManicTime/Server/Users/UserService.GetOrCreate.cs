/*
 * Looks up a server user by the source's user type and key, creating the user on first sight and
 * keeping the stored username in step with the source. Creation runs under a lock keyed by the
 * formatted type and key, so concurrent calls for one identity serialize the lookup and the
 * insert. A new user is saved archived when the license check fails. Allowed operations for a
 * batch of users share one license check and one authentication type.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling; 
using Oblatix.ManicTime.Shared.Users; 

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetAsync");

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when nothing matches and throws if more than one user has
            // this type and key.
            return users.SingleOrDefault();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");

            // Held until the method returns, covering lookup, creation and save.
            using var __ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();

            if (user == null)
            {   
                // Exact type match, so subclasses of ManicTimeUser fall through and are created.
                if (userSource.GetType() == typeof(ManicTimeUser))
                {
                    throw new UserNotFoundException();
                }

                using var eventProfiler = Profiler.Task("CreateUser");

                // A null details result leaves the name empty and the email null.
                var newDetailsUser = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
                    newDetailsUser?.Name ?? "", newDetailsUser?.Email);

                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                // Over the limit the user is still saved, but archived.
                if (!isUserCountBelowLicenseLimit)
                {
                    user = user.Archive();
                }

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

                // False marks a newly created user; the existing-user path returns true.
                return new GetOrCreateUserResult(user, false);
            }

            // A null source username counts as empty, so null against a stored empty name triggers
            // no save.
            if (user.Username != (userSource.Username ?? ""))
            {
                user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey, null), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOrCreateAllowedOperationsPerUserIdAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

            // Checked once, then shared by every user in the batch.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, user => usersOperationBuilder.BuildFor(user));
        }
    }
}
