/*
 * Resolves Windows accounts from names or security IDs and fetches their display name and email
 * from the directory. Name lookups qualify bare names with the machine's NetBIOS domain, translate
 * them to a SID and back, and return a WindowsUser whose detail callback is this class's own
 * lookup. Detail lookups try the local machine first and then the domain, logging and swallowing
 * errors so that failures show up as null.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        // check whether this is an AD or local user or not
        var isUsernameFullyQualified = username.Contains(@"\") || username.Contains("@");
        var usernameQualifiedWithDomain = isUsernameFullyQualified
            ? username
            : $@"{SharedWindowsHelper.GetMachineNetBiosDomain()}\{username}";

        var ntAccount = new NTAccount(usernameQualifiedWithDomain);
        try
        {
            // Translate throws when the name cannot be mapped; IdentityNotMappedException is a
            // SystemException, so the catch turns that into null.
            var securityId = ntAccount.Translate(typeof(SecurityIdentifier));
            return FindByIdentityReference(securityId);
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUserDetails? TryGetUser(string username)
    {
        var windowsUser = Find(username);
        // Blocks on the async detail fetch for up to 30 seconds; a found user without details
        // still yields a result, with null name and email.
        var details = windowsUser?.GetUserDetailsAsync(TimeSpan.FromSeconds(30), CancellationToken.None).GetAwaiter().GetResult();
        return windowsUser == null ? null : new WindowsUserDetails(windowsUser.Username, details?.Name, details?.Email);
    }

    /// <summary>
    /// Only a name written in ASCII letters is looked up.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUserDetails? TryGetLatinAlphabetUser(string username) => username.All(char.IsAscii) ? TryGetUser(username) : null;

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        // The SecurityIdentifier constructor throws on a malformed SID string; only a SID that
        // does not map to an account becomes null below.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // The directory queries are synchronous, so they run on the thread pool; a token already
        // canceled stops the task before it starts.
        return Task.Run(() =>
        {
            try
            {
                // Order matters: a local account that resolves with a name is returned without
                // querying the domain.
                var contextTypes = new[]
                {
                    System.DirectoryServices.AccountManagement.ContextType.Machine,
                    System.DirectoryServices.AccountManagement.ContextType.Domain
                };

                // Attempt to retrieve the user details from each context type until we get the user details (or a cancellation)
                foreach (var contextType in contextTypes)
                {
                    // Checks before and after each blocking query stop the loop at the next
                    // boundary; the resulting exception is caught and logged below, and the task
                    // completes with null rather than canceled.
                    cancellationToken.ThrowIfCancellationRequested();
                    var userDetails = GetUserDetails(securityIdentifier, contextType);
                    cancellationToken.ThrowIfCancellationRequested();
                    // A result without a name moves on to the next context; if none gives a name,
                    // null is returned.
                    if (userDetails?.Name != null) return userDetails;
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                // ignore exceptions
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier,
        System.DirectoryServices.AccountManagement.ContextType contextType)
    {
        try
        {
            // Both the context and the principal are disposed when the method returns.
            using var domainContext = new System.DirectoryServices.AccountManagement.PrincipalContext(contextType);
            using var userPrincipal =
                System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(domainContext,
                    securityIdentifier);
            // DisplayName is used when set, otherwise the principal's Name; the email may be null.
            if (userPrincipal != null)
                return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name,
                    userPrincipal.EmailAddress);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            // ignore exceptions
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference securityId)
    {
        try
        {
            // Translating back to NTAccount checks that the SID maps to an account and supplies
            // its DOMAIN\name form.
            var ntAccount = securityId.Translate(typeof(NTAccount));
            // GetUserDetailsAsync is passed as the callback, so each returned user fetches its
            // details through this finder.
            return new(securityId.ToString(), ntAccount.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
