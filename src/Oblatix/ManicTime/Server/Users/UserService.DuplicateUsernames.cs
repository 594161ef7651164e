/*
 * Finds enabled users whose usernames match ignoring case, keeps one user per group and renames
 * the others with an "_old" suffix, saving and logging each rename. With Windows authentication,
 * the kept user is the one whose key matches the Windows account found for that name; otherwise it
 * is the first in the group.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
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
            // Disabled users are left out before grouping, so they never form or join a duplicate
            // set and are never renamed.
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
                // SingleOrDefault throws if more than one user in the group carries the Windows
                // user's key.
                var activeUser = (windowsUser != null
                    ? usersWithDuplicateNames.SingleOrDefault(u => u.UserKey == windowsUser.UserKey)
                    : null)
                    ?? usersWithDuplicateNames[0];

                var duplicateUserIndex = 0;
                foreach (var user in usersWithDuplicateNames.Where(u => u.UserId != activeUser.UserId))
                {
                    // For two extra users named "ann" and "Ann", this gives "ann_old" and then
                    // "Ann_old1", each keeping its own casing.
                    var newUsername = $"{user.Username}_old{(duplicateUserIndex == 0 ? "" : duplicateUserIndex.ToString())}";
                    await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                    duplicateUserIndex++;
                }
            }
        }

    }
}
