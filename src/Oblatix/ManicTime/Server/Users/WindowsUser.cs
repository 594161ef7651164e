/*
 * Represents a Windows account as a user source keyed by its security ID string, with an optional
 * callback that fetches display details for that ID. Details are fetched in a race against a
 * timeout, so the caller gets null instead of waiting past the limit.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    public WindowsUser(
        string securityId,
        string username,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        ArgumentNullException.ThrowIfNull(windowsIdentity);
        // A null User SID marks an anonymous identity, which has no key, so it is rejected.
        if (windowsIdentity.User == null)
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        return new(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    public string UserKey { get; }

    public string? Username { get; }

    public string UserType => "Windows";

    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            var timeoutTask = Task.Delay(timeout, cancellationToken);
            // Without a callback the details task is already complete with null, so the method
            // returns null at once.
            var getUserDetailsTask = _getUserDetailsBySidAsync?.Invoke(UserKey, cancellationToken)
                                     ?? Task.FromResult<UserDetails?>(null);
            await Task.WhenAny(getUserDetailsTask, timeoutTask);
            cancellationToken.ThrowIfCancellationRequested();
            // If the timeout wins, the lookup is left running and null is returned; e.g. a
            // 30-second limit with a 45-second lookup gives null after 30 seconds.
            return getUserDetailsTask.IsCompleted ? await getUserDetailsTask : null;
        }
        catch (TaskCanceledException)
        {
            // A lookup task that ends canceled surfaces here and is reported as no details.
            return null;
        }
    }
}
