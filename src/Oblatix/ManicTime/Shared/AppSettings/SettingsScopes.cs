/*
 * Builds the settings scope of one user, such as "User:5".
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
	public static SettingsScope User(int userId) => new("User", userId.ToString());
}
