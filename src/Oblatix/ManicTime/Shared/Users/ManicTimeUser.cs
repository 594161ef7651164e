using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A native user, signed in with an e-mail address as user name; its key is that name in lower case.
/// </summary>
public class ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
    string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) : IUserSource
{
    public string UserKey { get; } = username?.ToLowerInvariant();

    public string Username { get; } = username;

    public string UserType => "ManicTime";

    public string DisplayName { get; } = displayName;

    public string Password { get; } = password;

    public string Token { get; } = token;

    public string CookieSecret { get; } = cookieSecret;

    public string LockSecret { get; } = lockSecret;

    public string PasswordResetSecret { get; } = passwordResetSecret;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
}
