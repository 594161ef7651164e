/*
 * Gives the ServerUser of the current call, or null if none.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserAccessor
{
    ServerUser User { get; }
}
