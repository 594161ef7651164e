/*
 * Reads the NameIdentifier claim, then loads that user and the operations of the user's server
 * roles. The rest of the pipeline then runs inside a user context scope. A request with no claim,
 * or whose id matches no user, passes through without a scope.
 */
using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Runs an authenticated request in its user's context, with the operations of the user's server roles.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
        IUserContextScopeFactory userContextScopeFactory)
    {
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // int.Parse throws if the claim is not a number. The lookup is cancelled if the request is
        // aborted.
        var user = userId == null
            ? null
            : (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(int.Parse(userId)), context.RequestAborted)).SingleOrDefault();
        if (user == null)
        {
            await next(context);
            return;
        }

        var operations = await serverRoleDatabase.GetOperationsAsync(user.UserId, context.RequestAborted);
        // The scope is disposed only after the downstream pipeline finishes, which restores the
        // previous context.
        using (userContextScopeFactory.Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId))))
        {
            await next(context);
        }
    }
}
