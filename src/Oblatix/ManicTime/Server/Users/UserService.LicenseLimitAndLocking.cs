/*
 * Runs user maintenance against the shared user database. It purges references held by users
 * marked as deleted, checks the active-user count against the license, and locks a single user
 * with an encrypted secret. Locking reads the matching user, applies the lock, then saves the
 * result and returns what the database gives back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            // Marked-as-deleted users are requested explicitly, then only those flagged Deleted
            // are processed one after another.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            foreach (var user in users.Where(x => x.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.GetLicenseStatus();

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

            // Without a license the limit is 1, so this is true only with zero users. The
            // comparison is strict: 10 non-archived users against a limit of 10 gives false.
            return users.Length < (license?.Features.ActiveUsersLimit ?? 1);
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");

            // Any other IUserSource implementation throws InvalidCastException here.
            var lockUser = (ManicTimeUser)user;

            if (string.IsNullOrEmpty(lockUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(lockUser.UserType, lockUser.UserKey), cancellationToken).ConfigureAwait(false);
            // More than one match throws; no match returns null.
            var userToLock = users.SingleOrDefault();
            if (userToLock == null)
                return null;

            var lockedUser = userToLock.Lock(TripleDesCrypto.EncryptString(lockUser.LockSecret));
            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
