namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the native user store or a directory.
/// </summary>
public interface IUserSource
{
    string UserKey { get; }

    string? Username { get; }

    string UserType { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
