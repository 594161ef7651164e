namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read; All leaves out users marked as deleted and keeps archived ones.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public string UserType { get; init; }

    public string UserKey { get; init; }

    public int[] UserIds { get; init; }

    public bool IncludeMarkedAsDeleted { get; init; }

    public bool IncludeArchived { get; init; } = true;

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
