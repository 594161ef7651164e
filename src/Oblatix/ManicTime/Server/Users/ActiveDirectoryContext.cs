/*
 * Opens a domain PrincipalContext on Windows and finds a user in it by any identity form that
 * FindByIdentity accepts, or gets null.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public static class ActiveDirectoryContext
{
    public static PrincipalContext GetContext() => new(ContextType.Domain);

    public static UserPrincipal Principal(this PrincipalContext context, string username) => UserPrincipal.FindByIdentity(context, username);
}
