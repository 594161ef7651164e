/*
 * Copies the operations that the injected builder allows a user into a frozen read-only set;
 * GetAllowedOperations returns the same result as BuildFor.
 */
using System.Collections.Frozen;

namespace Oblatix.ManicTime.Shared.Users;

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> BuildFor(ServerUser user) => userAllowedOperationsBuilder.Build(user).ToFrozenSet();

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => BuildFor(user);
}
