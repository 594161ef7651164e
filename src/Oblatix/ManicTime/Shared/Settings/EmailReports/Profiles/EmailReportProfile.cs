/*
 * A named e-mail report profile belonging to one user, by id.
 */
namespace Oblatix.ManicTime.Shared.Settings.EmailReports.Profiles;

public record EmailReportProfile(string Name, int UserId);
