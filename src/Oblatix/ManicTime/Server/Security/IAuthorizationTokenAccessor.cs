/*
 * Gives the AuthorizationToken that applies to the current call.
 */
namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}
