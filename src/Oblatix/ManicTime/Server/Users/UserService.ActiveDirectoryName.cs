/*
 * Refreshes a stored user's username, display name and email from the Windows account when
 * authentication is configured as Windows. The account is found by treating the user key as a
 * security ID, details are fetched with a 30-second limit, and the user is saved only when
 * something differs.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectory(ServerUser user,
        CancellationToken cancellationToken)
    {
        using var __ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
        if (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
        {
            var windowsUser = _windowsUserFinder.FindBySecurityId(user.UserKey);
            if (windowsUser != null)
            {
                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                // A null name or email from the lookup does not count as a change, but a differing
                // username always triggers a save.
                if ((userDetails?.Name != null && user.DisplayName != userDetails.Name) ||
                    user.Username != windowsUser.Username ||
                    (userDetails != null && userDetails.Email != null && user.Email != userDetails.Email))
                {
                    // Fields the lookup did not supply keep their current values in the saved
                    // user.
                    await _userDatabase.SaveAsync(user.Update(
                            windowsUser.Username,
                            userDetails?.Name ?? user.DisplayName,
                            user.UserKey,
                            userDetails?.Email ?? user.Email),
                        cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
