/*
 * Updates stored users by loading one record from the user database, applying an update method on
 * the loaded user and saving the value that method returns. Each method runs inside a profiler
 * scope that is disposed when the method ends. Unlocking checks the supplied lock secret against
 * the decrypted stored one. It then stores a hashed password and encrypted token and cookie
 * secret, and its database calls cannot be cancelled. Name updates handle one user at a time, in
 * order.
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
        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.SetMailErrorAsync");
            // SingleOrDefault throws if the query matches more than one user, and yields null when
            // none match.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (serverUser == null)
                throw new ArgumentException($"User with id {userId} could not be found.");

            // A mail error is saved only for ManicTime-type users that still have a lock secret;
            // any other user throws before anything is written.
            if (serverUser.UserType != "ManicTime")
                throw new InvalidOperationException("Invalid user type");

            if (string.IsNullOrEmpty(serverUser.LockSecret))
                throw new InvalidOperationException("Invalid user active status.");

            // SetMailError returns the updated user, so the reassignment is what makes the save
            // include the change.
            serverUser = serverUser.SetMailError(mailError);
            await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // Unlike SetMailErrorAsync, a missing user yields null instead of an exception.
            if (serverUser == null)
                return null;

            serverUser = serverUser.SetPrimaryTeamId(primaryTeamId);
            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.UnlockUserAsync");
            // The cast throws InvalidCastException when the source is not a ManicTimeUser.
            var targetUser = (ManicTimeUser) user;

            if (string.IsNullOrEmpty(targetUser.LockSecret) || string.IsNullOrEmpty(targetUser.Password) || string.IsNullOrEmpty(targetUser.Token) || string.IsNullOrEmpty(targetUser.CookieSecret))
                throw new ArgumentException("UnlockUser arguments are missing.");

            //Do not use cancellation token as it could interrupt unlocking process when it is cancelled or closed.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(targetUser.UserType, targetUser.UserKey), CancellationToken.None).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            // Null is returned both when no user matches and when the secrets differ, so a stored
            // user with a null lock secret can never be unlocked.
            if (serverUser?.LockSecret == null || TripleDesCrypto.DecryptString(serverUser.LockSecret) != targetUser.LockSecret)
                return null;

            // The password is hashed one way, while the token and cookie secret are encrypted so
            // TripleDesCrypto.DecryptString can recover them.
            var passwordHash = _passwordHasher.HashPassword(targetUser.Password);
            var refreshTokenHash = TripleDesCrypto.EncryptString(targetUser.Token);
            var cookieSecretHash = TripleDesCrypto.EncryptString(targetUser.CookieSecret);
            serverUser = serverUser.Unlock(passwordHash, refreshTokenHash, cookieSecretHash);
            return await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task UpdateUserNamesAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            // Users are awaited one after another, so a failure stops the remaining users from
            // being updated.
            foreach (var user in users)
                await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
