/*
 * Handles password recovery and reset, account deactivation with cleanup of the user's stored
 * traces, and per-user operation permissions. The three password methods each load the user by
 * username, refresh details from Active Directory when the email is unconfirmed, write selected
 * columns of the users table and may send a templated mail. DeactivateAsync flags the row as
 * deleted and then runs the deletion helpers in a fixed order. GetAllowedOperationsAsync and
 * CheckAllowedOperationsAsync grant operations from team, group and watch-group membership shared
 * with the current user, with a special case for active Windows accounts whose username is shared.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.ManicTime.Server.Preferences;
using Oblatix.ManicTime.Shared.Users;
using Mjml.Net;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Returns null for an unknown username; otherwise unlocks the account, rotates its
        /// secrets, persists them and may mail a reset link, returning the updated in-memory user.
        /// </summary>
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            ServerUser serverUser = await GetByUsernameAsync(manicTimeUser.Username, cancellationToken);

            if (serverUser == null)
            {
                return null;
            }

            // Taken before the Active Directory refresh below, so an email confirmed by that
            // refresh does not by itself trigger the mail in this call.
            bool sendMail = serverUser.IsEmailConfirmed();

            if (!serverUser.IsEmailConfirmed())
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(serverUser, cancellationToken);
            }

            // Captured before UnlockWithCode, so a locked account still gets the mail even when
            // its email is unconfirmed.
            bool wasLocked = serverUser.IsLocked();

            serverUser.UnlockWithCode();

            RandomizePasswordReset(serverUser);

            bool usesPassword = serverUser.UsesPassword();

            // Accounts without a password keep no reset secret, so the reset columns are left out
            // of the update and the mail carries an empty GUID.
            if (!usesPassword)
            {
                serverUser.PasswordResetSecret = Guid.Empty;
                serverUser.ExpiresPasswordReset = null;
            }

            // Both variants bind their parameters from the same serverUser object, so the values
            // set above are what reach the database.
            FormattableString query = usesPassword
                ? (FormattableString)$"""
                   UPDATE users
                   SET cookie_secret = :cookie_secret,
                       lock_secret = :lock_secret,
                       password_reset_secret = :password_reset_secret,
                       expires_password_reset = :expires_password_reset,
                       last_password_change = :last_password_change
                   WHERE id = :id
                   """
                : $"""
                   UPDATE users
                   SET cookie_secret = :cookie_secret,
                       lock_secret = :lock_secret
                   WHERE id = :id
                   """;

            await Database.ExecuteAsync(query, serverUser, cancellationToken);

            // Example: unconfirmed email on a locked account gives false || true, so the mail is
            // sent; confirmed and unlocked also sends; unconfirmed and unlocked sends nothing.
            if (sendMail || wasLocked)
            {
                await _mailingService.SendMailToUserAsync(
                    MjmlTemplateNames.UserPasswordReset,
                    MailMessagesPath,
                    [serverUser],
                    serverUser,
                    passwordResetSecret: serverUser.PasswordResetSecret.ToString(),
                    cancellationToken: cancellationToken);
            }

            return serverUser;
        }
        /// <summary>
        /// Soft reset: rotating the password signature factor and stamping the validation time
        /// without touching the stored password; returns null for an unknown username.
        /// </summary>
        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            ServerUser serverUser = await GetByUsernameAsync(manicTimeUser.Username, cancellationToken);

            if (serverUser == null)
            {
                return null;
            }

            // Mail is skipped when the username equals the email address and sent whenever the two
            // differ.
            bool sendMail = serverUser.Username != serverUser.Email;

            if (!serverUser.IsEmailConfirmed())
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(serverUser, cancellationToken);
            }

            RandomizePasswordReset(serverUser);
            
            // The reset secret and expiry produced just above are cleared again on the object, and
            // the update below writes neither of them.
            serverUser.PasswordResetSecret = Guid.Empty;
            serverUser.ExpiresPasswordReset = null;

            // A new random factor changes the password signature, which is the part this method
            // persists.
            serverUser.PasswordSignatureFactor = RandomIdFactory.BigRandom().ToString();
            
            // Only these two columns are written; other fields changed on serverUser stay in
            // memory and are returned to the caller.
            FormattableString query =
                $"""
                UPDATE users
                SET password_signature_factor = :password_signature_factor,
                    password_last_validated_at = now()
                WHERE id = :id
                """;

            await Database.ExecuteAsync(query, serverUser, cancellationToken);

            if (sendMail)
            {
                await _mailingService.SendMailToUserAsync(
                    MjmlTemplateNames.UserYourPasswordReset,
                    MailMessagesPath,
                    [serverUser],
                    serverUser,
                    cancellationToken: cancellationToken);
            }

            return serverUser;
        }
        /// <summary>
        /// Hard reset: clears the stored password and standard display name and regenerates both
        /// cookie and lock secrets in the database.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            ServerUser serverUser = await GetByUsernameAsync(manicTimeUser.Username, cancellationToken);

            if (serverUser == null)
            {
                return null;
            }

            bool sendMail = serverUser.Username != serverUser.Email;

            if (!serverUser.IsEmailConfirmed())
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(serverUser, cancellationToken);
            }
            
            // The new secrets come from gen_random_uuid on the server, so the returned serverUser
            // and the mailed reset secret still hold the values loaded before this update.
            FormattableString query =
                $"""
                 UPDATE users
                 SET password = NULL,
                     standard_display_name = NULL,
                     cookie_secret = gen_random_uuid(),
                     lock_secret = gen_random_uuid()
                 WHERE id = :id
                """;

            await Database.ExecuteAsync(query, serverUser, cancellationToken);

            if (sendMail)
            {
                await _mailingService.SendMailToUserAsync(
                    MjmlTemplateNames.UserPasswordReset,
                    MailMessagesPath,
                    [serverUser],
                    serverUser,
                    passwordResetSecret: serverUser.PasswordResetSecret.ToString(),
                    cancellationToken: cancellationToken);
            }

            return serverUser;
        }
        
        /// <summary>
        /// Refreshes email confirmation, display name and email from the directory; any failure to
        /// reach the directory or find the account returns silently and leaves the user unchanged.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            PrincipalContext context;

            try
            {
                context = ActiveDirectoryContext.GetContext();
            }
            catch
            {
                return;
            }

            if (context == null)
            {
                return;
            }

            UserPrincipal principal;

            try
            {
                principal = context.Principal(user.Username);
            }
            catch
            {
                return;
            }

            if (principal == null)
            {
                return;
            }
            
            // Each OnceAsync callback receives the value of its setting and returns whether it
            // changed the user; the delegate it returns is then invoked with true.
            Func<bool, ValueTask> setEmailConfirmedFunc
                = await _serverSettings.OnceAsync(
                    ActiveDirectoryClientSettings.EmailConfirmed,
                    async emailConfirmed =>
                    {
                        // The setting value is copied as is and the callback reports false, unlike
                        // the two branches below that report true when they apply directory data.
                        user.EmailConfirmed = emailConfirmed;
                        return false;
                    });
            await setEmailConfirmedFunc(true);
                
            Func<bool, ValueTask> updateDisplayNameFunc
                = await _serverSettings.OnceAsync(
                    ActiveDirectoryClientSettings.UpdateDisplayName,
                    async updateDisplayName =>
                    {
                        if (updateDisplayName)
                        {
                            user.SetDisplayName(principal);
                            return true;
                        }

                        return false;
                    });
            await updateDisplayNameFunc(true);
            
            Func<bool, ValueTask> updateEmailFunc
                = await _serverSettings.OnceAsync(
                    ActiveDirectoryClientSettings.UpdateEmail,
                    updateEmail =>
                    {
                        if (updateEmail)
                        {
                            // The directory address replaces the stored one whenever the setting
                            // is on, including when the directory returns no address.
                            user.Email = principal.EmailAddress;
                            return new ValueTask<bool>(true);
                        }

                        return new ValueTask<bool>(false);
                    });
            await updateEmailFunc(true);

            // Reached only when a principal was found, after all three settings callbacks have
            // run.
            await UpdateUserDetailsAsync(user, cancellationToken);
        }
        
        /// <summary>
        /// Runs four independent statements: notifications, login log entries, timeline-id settings
        /// and timeline-numeric settings tied to this user.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            FormattableString deleteNotificationsQuery =
                $"""
                DELETE FROM user_notifications
                WHERE user_id = :user_id
                """;

            await Database.ExecuteAsync(deleteNotificationsQuery, new { user_id = user.Id }, cancellationToken);

            // The CTE deletes login entries whose JSON user_id matches and writes one audit entry
            // counting them; COALESCE keeps the count at 0 when nothing was removed.
            FormattableString removeLoginEntriesQuery =
                $"""
                WITH removed_logins AS (
                    DELETE FROM log_entries log_entries
                    WHERE log_entries.type = 'login'
                    AND log_entries.data->>'user_id' = :user_id::text
                    RETURNING 1
                )
                INSERT INTO log_entries (
                    level,
                    type,
                    data 
                ) 
                VALUES (
                    'information',
                    'user_removing',
                    json_build_object(
                        'user_id', :user_id::text,
                        'message', 'Removing login items for user. SQL: all log entries with type login and user_id = ' || :user_id::text,
                        'removed_rows_count', COALESCE((SELECT COUNT(*) FROM removed_logins), 0)
                    )
                );
                """;

            await Database.ExecuteAsync(removeLoginEntriesQuery, user, cancellationToken);

            // The trailing % makes the key a prefix match, and the setting's value must equal the
            // user id as text, e.g. 42 matches a value_json of 42.
            FormattableString deleteTimelineIdSettingsQuery =
                $"""
                DELETE FROM settings settings
                WHERE settings.key LIKE :key_prefix
                AND settings.value_json = :user_id::text
                """;

            await Database.ExecuteAsync(
                deleteTimelineIdSettingsQuery,
                new
                {
                    key_prefix = $"{TimelineIdUserPreferenceCategory}%",
                    user_id = user.Id,
                },
                cancellationToken);
            
            // In LIKE the _ before % matches exactly one character, so a key needs at least one
            // character after the format text to be deleted.
            FormattableString deleteTimelineNumericSettingsQuery =
                $"""
                 DELETE FROM settings settings
                 WHERE settings.key LIKE :key_format
                 AND settings.value_json = :user_id::text
                 """;

            await Database.ExecuteAsync(
                deleteTimelineNumericSettingsQuery,
                new
                {
                    key_format = $"{UserPreferencesService.GetUserTimelineNumericPreferenceKeyFormat}_%",
                    user_id = user.Id,
                },
                cancellationToken);
        }
        
        /// <summary>
        /// Deletes the custom work-time entries stored under one fixed key whose JSON value carries
        /// this user in its UserId field.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            const string preferenceKey = $"{UserPreferencesService.UserPreferenceCategoryName}:{UserPreferencesService.CustomWorkTimeSettingsKey}";
            
            // The value is cast to jsonb and UserId read as text, so user 42 matches a stored
            // object whose UserId is 42 or "42".
            FormattableString commandText =
                $"""
                DELETE FROM settings settings
                WHERE settings.key = :preference_key
                AND settings.value_json::jsonb->>'UserId' = :user_id::text
                """;

            await Database.ExecuteAsync(commandText, new
            {
                preference_key = preferenceKey,
                user_id = userId,
            }, cancellationToken);
        }
        
        #region User source
        
        /// <summary>
        /// Builds a ManicTimeUser from the given values without any database access; all parameters
        /// but username default to null.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        #endregion // |User source|
        
        /// <summary>
        /// Soft delete: the row stays but is flagged deleted with its display name cleared, then
        /// the user's references, work-time settings and timelines are removed.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            FormattableString query =
                $"""
                UPDATE users
                SET deleted = TRUE,
                    display_name = NULL
                WHERE id = :id
                RETURNING users.*
                """;
            
            // RETURNING users.* yields the row as it is after the update, so the returned user
            // already has Deleted set.
            List<ReadServerUser> serverUsers = await Database.GetListAsync<ReadServerUser>(query, serverUser, cancellationToken);

            // No matching id gives null and skips cleanup; more than one row would make
            // SingleOrDefault throw.
            ServerUser deactivatedUser = serverUsers.SingleOrDefault();

            if (deactivatedUser == null)
            {
                return null;
            }
            
            // The cleanup steps run one after another, each as its own statement, only after the
            // deleted flag has been written.
            await RemoveAllUserReferencesAsync(deactivatedUser, cancellationToken);

            await DeleteCustomWorkTimeSettingsAsync(deactivatedUser.Id, cancellationToken);

            await DeleteUserTimelinesAsync(deactivatedUser.Id, cancellationToken);
            
            return deactivatedUser;
        }

        /// <summary>
        /// Maps each active user id to the operations the current user may perform on it; users
        /// reachable through a shared team, group or watch group get every operation of the enum
        /// added.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, 
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            IReadOnlySet<ServerUserOperation> currentUserOperations = await GetAllowedOperationsAsync(currentUserId, cancellationToken);

            // Active Windows accounts whose username occurs more than once among them; all copies
            // of such a name are kept, a single occurrence is dropped.
            ServerUser[] otherUsers =
            [
                ..users
                    .Where(a=> !a.Deleted && a.UserType == "Windows")
                    .GroupBy(a => a.Username)
                    .Select(a => a.ToArray())
                    .Where(a => a.Length > 1)
                    .SelectMany(v => v),
            ];

            string[] otherUsernames = otherUsers
                .Select(a => a.Username)
                .ToArray();
            
            ServerUser[] activeUsers = [
                ..users
                    .Where(a => !a.Deleted),
            ];

            // Indices of active users that have a username and do not share it as described above.
            // These are passed to the query as only_for_user_ids, the only users that get the additions.
            int[] onlyForUserIndices
                = [
                    ..Enumerable.Range(0, activeUsers.Length)
                    .Select(i => new
                    {
                        activeUsers[i].Username,
                        Index = i,
                    })
                    .Where(g => g.Username != null && !otherUsernames.Contains(g.Username))
                    .Select(a => a.Index),
                ];

            // With no candidates, every active user simply gets the current user's own operation
            // set and no query is run.
            if (onlyForUserIndices.Length == 0)
            {
                return
                    activeUsers.ToDictionary(
                        u => u.Id,
                        _ => currentUserOperations);

            }

            // ToDictionary below throws if two active users share an Id.
            int[] onlyForUserIds = onlyForUserIndices.Select(a => activeUsers[a].Id).ToArray();
        
            // For each candidate id that shares a team with the current user, directly, through a
            // team group or through a watch group, the query emits one row per value of the
            // operation enum.
            FormattableString statement =
                $$"""
                SELECT
                    u.id,
                    unnest(enum_range(NULL::{{HasOperationServerUserOperationTypeName}})) AS operation
                FROM unnest(:ids::int[]) u (id)
                WHERE (
                    u.id = ANY(:only_for_user_ids::int[])
                ) AND (
                    EXISTS (
                        SELECT 1 
                        FROM teams_users tu
                        INNER JOIN teams_users itu
                            ON tu.team_id = itu.team_id
                        WHERE tu.user_id = u.id AND itu.user_id = :current_user_id
                    )
                    OR EXISTS (
                        SELECT 1
                        FROM teams_groups tg
                        INNER JOIN groups_users gu
                            ON tg.group_id = gu.group_id
                        INNER JOIN teams_users itu
                            ON tg.team_id = itu.team_id
                        WHERE gu.user_id = u.id AND itu.user_id = :current_user_id
                    )
                    OR EXISTS (
                        SELECT 1
                        FROM teams_watch_groups twg
                        INNER JOIN groups_users gu
                            ON twg.group_id = gu.group_id
                        INNER JOIN teams_users itu
                            ON twg.team_id = itu.team_id
                        WHERE gu.user_id = u.id AND itu.user_id = :current_user_id
                    )
                )
                """;

            // Every entry starts as the same shared set instance; users outside the query result
            // keep it unchanged.
            Dictionary<int, IReadOnlySet<ServerUserOperation>> dictionary
                = activeUsers.ToDictionary(
                    u => u.Id,
                    _ => currentUserOperations);
            
            await Database.ForEachAsync<UserAllowedOperation>(
                statement,
                o =>
                {
                    if (!dictionary.TryGetValue(o.Id, out IReadOnlySet<ServerUserOperation>? serverUserOperations))
                    {
                        return;
                    }

                    // A copy is built so the shared starting set is never modified; the entry is
                    // replaced only when the operation was new. Example: starting set {A}, rows
                    // (7,A) and (7,B) leave user 7 with {A,B}.
                    HashSet<ServerUserOperation> values = [.. serverUserOperations];

                    if (values.Add(o.Operation))
                    {
                        dictionary[o.Id] = values.ToFrozenSet();
                    }
                },
                new { ids = activeUsers.Select(a => a.Id).ToArray(), only_for_user_ids = onlyForUserIds, current_user_id = currentUserId },
                cancellationToken);
            
            return dictionary;
        }
        
        /// <summary>
        /// Returns false for a null user; otherwise true when the shared-username rule applies or
        /// the current user is linked to the user with the operation.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId, 
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            if (user == null)
            {
                return false;
            }

            // For an active Windows account, another active user with a different UserId but the
            // same Username grants the operation at once, before any membership check.
            if (!user.Deleted && user.UserType == "Windows")
            {
                ServerUser[] users = await GetUsers(null, false, cancellationToken);

                if (users.Any(serverUser => !serverUser.Deleted && serverUser.UserId != user.UserId && serverUser.Username == user.Username))
                {
                    return true;
                }
            }

            // The direct-team and team-group branches require the operation in their operations
            // arrays; the watch-group branch grants it from membership alone.
            FormattableString sql =
                $"""
                SELECT 
                    EXISTS (
                        SELECT 1 
                        FROM teams_users tu
                        INNER JOIN teams_users itu
                            ON tu.team_id = itu.team_id
                        WHERE tu.user_id = :user_id AND itu.user_id = :current_user_id  AND :operation = ANY(tu.operations)
                    )
                    OR EXISTS (
                        SELECT 1
                        FROM teams_groups tg
                        INNER JOIN groups_users gu
                            ON tg.group_id = gu.group_id
                        INNER JOIN teams_users itu
                            ON tg.team_id = itu.team_id
                        WHERE gu.user_id = :user_id AND itu.user_id = :current_user_id  AND :operation = ANY(tg.operations)
                    )
                    OR EXISTS (
                        SELECT 1
                        FROM teams_watch_groups twg
                        INNER JOIN groups_users gu
                            ON twg.group_id = gu.group_id
                        INNER JOIN teams_users itu
                            ON twg.team_id = itu.team_id
                        WHERE gu.user_id = :user_id AND itu.user_id = :current_user_id
                    )
                """;

            // The operation is bound as its enum name string and compared against the operations
            // arrays by ANY.
            bool hasOperation = await Database.GetScalarAsync<bool>(
                sql,
                new {user_id = user.Id, current_user_id = currentUserId, operation = serverUserOperation.ToString()},
                cancellationToken);

            return hasOperation;
        }
    }
}
