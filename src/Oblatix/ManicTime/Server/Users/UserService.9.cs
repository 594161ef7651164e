using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Entities.Lookups;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Implementation of IUserService.
    /// </summary>
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RenameDuplicateUsernames", null);
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
            var duplicateUsers = users
                .Where(u => !u.IsDisabled)
                .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToArray())
                .Where(p => p.Value.Length > 1);
            foreach (var userSet in duplicateUsers)
            {
                var (username, usersWithDuplicateNames) = userSet;
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;
                var activeUser = (windowsUser != null
                    ? usersWithDuplicateNames.SingleOrDefault(u => u.UserKey == windowsUser.UserKey)
                    : null)
                    ?? usersWithDuplicateNames[0];

                var duplicateUserIndex = 0;
                foreach (var user in usersWithDuplicateNames.Where(u => u.UserId != activeUser.UserId))
                {
                    var newUsername = $"{user.Username}_old{(duplicateUserIndex == 0 ? "" : duplicateUserIndex.ToString())}";
                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                    duplicateUserIndex++;
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordAsync", null);
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                || string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token)
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            var serverUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var serverUser = serverUsers.SingleOrDefault();
            if (serverUser is not { PasswordResetSecret: not null })
            {
                return null;
            }

            var storedResetSecret = TripleDesCrypto.DecryptString(serverUser.PasswordResetSecret) ?? string.Empty;
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(storedResetSecret),
                    Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
            {
                return null;
            }

            var newPasswordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

            var tokenString = TripleDesCrypto.EncryptString(manicTimeUser.Token);
            var cookieSecret = TripleDesCrypto.EncryptString(manicTimeUser.CookieSecret);

            var newServerUser = serverUser.ResetPassword(newPasswordHash, tokenString, cookieSecret);
            var result = await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
            return result;
        }

        public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordHardAsync", null);
            if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var serverUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var serverUser = serverUsers.SingleOrDefault();
            if (serverUser == null)
            {
                return null;
            }

            var newPasswordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

            var tokenString = TripleDesCrypto.EncryptString(manicTimeUser.Token);
            var cookieSecret = TripleDesCrypto.EncryptString(manicTimeUser.CookieSecret);

            var newServerUser = serverUser.ResetPasswordHard(newPasswordHash, tokenString, cookieSecret);
            var result = await _userDatabase.SaveAsync(newServerUser, cancellationToken).ConfigureAwait(false);
            return result;
        }
    }
}
