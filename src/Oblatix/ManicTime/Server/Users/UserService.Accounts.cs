/*
 * Handles account operations for server users: changing a user's email, checking whether a caller
 * may perform an operation on a user, creating a ManicTime user and deactivating a user. The
 * changing methods load a ServerUser or build a new one, reassign the result of its update
 * methods, and store it with the user database's SaveAsync. Creating a user and checking
 * permissions both call IsUserCountBelowLicenseLimitAsync to check the license user count.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Persistence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using BindingFlags = System.Reflection.BindingFlags;

namespace Oblatix.ManicTime.Server.Users;

[SuppressMessage("Security", "S5209:Reduce the number of password reset attempts allowed per hour", Justification = "Limitation is not required.")]
public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserIds(userId),
            cancellationToken).ConfigureAwait(false);

        // SingleOrDefault gives null when no user matches and throws when more than one does.
        var user = users.SingleOrDefault();

        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // A ManicTime user's username and user key both become the new email, and the last
        // argument is null. A Windows user keeps its username, display name and key, and the email
        // goes in the last argument. Any other user type throws UserNotFoundException rather than
        // NotFoundException.
        user = user.UserType switch {
            "ManicTime" => user.Update(email, user.Name, email, null),
            "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        // Only users with a password get a hard reset. The current password is passed back along
        // with two newly generated tokens, each encrypted with TripleDesCrypto.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, TripleDesCrypto.EncryptString(_tokenGenerator.Generate()), TripleDesCrypto.EncryptString(_tokenGenerator.Generate()));
        }

        // The save uses CancellationToken.None, so once the user has been updated the caller's
        // token cannot stop the save.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> CanUserPerformOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The license result, the authentication type and the caller's id configure the builder.
        // The method returns whether the requested operation is in the set allowed for the target
        // user.
        var hasUsersLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, hasUsersLicense));

        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    [SuppressMessage("Design", "S112:General exceptions should never be thrown", Justification = "Design decision. Exception not for general usage.")]
    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync));

        // The cast throws if the source is not a ManicTimeUser.
        var user = (ManicTimeUser)manicTimeUser;

        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // The lock secret is stored only in encrypted form.
        var lockSecret = TripleDesCrypto.EncryptString(user.LockSecret);

        ServerUser newInactiveUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null, null, null, lockSecret, 1, null);

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // When the license limit is reached, the user is still created but saved archived.
        if (!isUserCountBelowLicenseLimit)
        {
            newInactiveUser = newInactiveUser.Archive();
        }

        return await _userDatabase.SaveAsync(newInactiveUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The lookup is by user type and key rather than id. An unknown user yields null instead
        // of an exception.
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();

        if (user == null)
        {
            return null;
        }

        var updatedUser = user.Deactivate();

        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }
}
