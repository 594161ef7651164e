/*
 * Deletes everything stored for one user, then the user record itself, in a fixed sequence within
 * a single method. Timelines, server roles, leaves, notifications and annual leaves are removed
 * inside a user context scope built for that user. Team memberships, custom work time settings,
 * screenshots, user-scoped app settings and assignments follow after that scope closes. With
 * multitenancy enabled, tenant-wide leave types, tag combination lists and every assignment are
 * also deleted; otherwise only assignments whose id contains the user are removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Settings.EmailReports.Profiles;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {
                // The scope carries this user, an unset authorization token and the user's
                // settings scope, and is disposed before the team and settings steps below run.
                using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
                {
                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                    // delete annual leaves
                    var userAnnualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(al => al.UserId == user.UserId).ToArray();
                    // Each delete is passed CancellationToken.None, so once the list is fetched
                    // the individual deletes ignore the caller's token.
                    foreach (var leave in userAnnualLeaves)
                        await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);

                    // In multitenant mode these deletions are not filtered by user: all leave
                    // types, tag combination lists and assignments of the tenant go.
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

                        // Nothing is persisted until CommitAsync; the using declaration disposes
                        // the updater at the end of this block.
                        updater.DeleteAll();

                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Only teams that list the user are saved again, with the member removed;
                    // other teams are left untouched.
                    if (team.Members.Any(tm => tm.UserId == user.UserId))
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }

                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                using (var settings = await _globalAppSettings
                    .GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken)
                    .ConfigureAwait(false))
                {
                    {
                        // Clears every root key stored under the "User" scope for this user id,
                        // rather than a chosen list of keys.
                        foreach (var rootKey in settings.GetAllRootKeys())
                        {
                            settings.Delete(rootKey);
                        }
                    }

                    // Runs on the same updater, so the cleanup and the key deletions are committed
                    // together on the next line.
                    settings.CollectUserEmailReportGarbage(user.UserId, logger: _logger, timeProvider: _timeProvider);

                    await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // remove user from team assignments if multitenancy is not enabled
                if (!_multitenancySettings.Enabled)
                {
                    using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

                    // Removes only assignments whose id contains this user, leaving other
                    // assignments in place.
                    updater.DeleteRange(a => a.Id.ContainsUser(user.UserId));
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // The user row is deleted last; if any earlier step throws, the exception
                // propagates and the user record remains.
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
