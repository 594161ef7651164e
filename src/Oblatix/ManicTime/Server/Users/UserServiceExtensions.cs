/*
 * Single-user wrapper over the batch allowed-operations query: it passes a one-element array and
 * returns that entry's set, and Single throws unless the result holds exactly one entry.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
        ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var dictionary = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken)
            .ConfigureAwait(false);
        return dictionary.Single().Value;
    }
}
