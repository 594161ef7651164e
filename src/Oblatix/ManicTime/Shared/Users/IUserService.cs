/*
 * Gets, for each given user, the operations the current user may perform, keyed by int.
 */
namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);
}
