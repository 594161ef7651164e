/*
 * A user, and whether it already existed rather than being created.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record GetOrCreateUserResult(ServerUser User, bool IsExisting);
