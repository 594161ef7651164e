using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Stand-in for the installer, which chooses the first administrator outside this program: at start it adds
/// the account admin@localhost with the password "admin" to the administrator role, when that account is missing.
/// </summary>
internal class InstallAdministrator(IUserDatabase userDatabase, PasswordHasher passwordHasher, ServerRoleDatabase serverRoleDatabase) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "admin@localhost"), cancellationToken);
        if (users.Length == 0)
        {
            var admin = await userDatabase.SaveAsync(
                ServerUser.CreateNew("ManicTime", "admin@localhost", "admin@localhost", "Administrator", password: passwordHasher.HashPassword("admin")),
                cancellationToken);
            await serverRoleDatabase.AddUserToServerRoleAsync("administrator", admin.UserId, cancellationToken);
        }

        return StartupServiceStartResult.NotStarted;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
