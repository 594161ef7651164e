using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Settings.EmailReports.Profiles;

public static class EmailReportGarbageExtensions
{
    /// <summary>
    /// Removes the e-mail report profiles of the user from the settings the updater holds.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var profiles = updater.Get<List<EmailReportProfile>>("emailReports.profiles");
        var removed = profiles?.RemoveAll(a => a.UserId == userId) ?? 0;
        if (removed > 0)
        {
            updater.Set("emailReports.profiles", profiles);
        }

        logger.LogInformation("Removed {Count} e-mail report profiles of user {UserId} at {Time}", removed, userId, timeProvider.GetUtcNow());
    }
}
