/*
 * Looks up Windows accounts by user name or security identifier. Every member is marked
 * Windows-only, so platform analysers warn about calls that could run elsewhere.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

public interface IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    WindowsUser? Find(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser? FindBySecurityId(string securityIdentifier);

    [SupportedOSPlatform("windows")]
    WindowsUserDetails? TryGetUser(string username);

    [SupportedOSPlatform("windows")]
    WindowsUserDetails? TryGetLatinAlphabetUser(string username);
}
