namespace Oblatix.ManicTime.Server.Preferences;

/// <summary>
/// Names of the user preferences kept in the settings table, whose keys are "category:key".
/// </summary>
public static class UserPreferencesService
{
    public const string UserPreferenceCategoryName = "UserPreferences";

    public const string CustomWorkTimeSettingsKey = "CustomWorkTimeSettings";

    public const string GetUserTimelineNumericPreferenceKeyFormat = "UserTimelineNumeric";
}
