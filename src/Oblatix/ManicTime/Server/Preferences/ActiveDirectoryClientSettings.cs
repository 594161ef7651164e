namespace Oblatix.ManicTime.Server.Preferences;

/// <summary>
/// Settings paths that say which user details the directory provides.
/// </summary>
public static class ActiveDirectoryClientSettings
{
    public const string EmailConfirmed = "activeDirectory.emailConfirmed";

    public const string UpdateDisplayName = "activeDirectory.updateDisplayName";

    public const string UpdateEmail = "activeDirectory.updateEmail";
}
