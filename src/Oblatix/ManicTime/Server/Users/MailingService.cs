/*
 * Fills an MJML template with one user's name, username and optional reset secret, renders it to
 * HTML and sends one copy to each recipient. The template is read from the messages folder. One
 * settings snapshot is taken per call, and it picks the delivery client that all recipients of
 * that call share.
 */
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Mjml.Net;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Renders an MJML template for a user and mails it through the SMTP server of the settings, or into the
/// pickup folder when they name none.
/// </summary>
public class MailingService(GlobalAppSettings appSettings)
{
    public async Task SendMailToUserAsync(string templateName, string messagesPath, ServerUser[] recipients, ServerUser user,
        string passwordResetSecret = null, CancellationToken cancellationToken = default)
    {
        // Values are HTML-encoded before they go into the markup, and a null secret removes its
        // placeholder.
        var mjml = (await File.ReadAllTextAsync(Path.Combine(messagesPath, templateName + ".mjml"), cancellationToken).ConfigureAwait(false))
            .Replace("{{name}}", WebUtility.HtmlEncode(user.Name))
            .Replace("{{username}}", WebUtility.HtmlEncode(user.Username))
            .Replace("{{passwordResetSecret}}", WebUtility.HtmlEncode(passwordResetSecret));
        // The subject is the text of the first mj-title, or empty when there is none; the dot does
        // not match line breaks, so the title must sit on one line.
        var subject = Regex.Match(mjml, "<mj-title>(.*?)</mj-title>").Groups[1].Value;
        var html = new MjmlRenderer().Render(mjml, new MjmlOptions()).Html;

        var snapshot = appSettings.GetSnapshot();
        using var client = CreateClient(snapshot);
        foreach (var recipient in recipients)
        {
            // The email wins over the username, and a recipient whose value is not a valid address
            // is skipped without error.
            if (MailAddress.TryCreate(recipient.Email ?? recipient.Username, out var address))
            {
                using var message = new MailMessage(new MailAddress(snapshot.Get<string>("mail.from")), address)
                {
                    Subject = WebUtility.HtmlDecode(subject),
                    Body = html,
                    IsBodyHtml = true,
                };
                await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static SmtpClient CreateClient(IGlobalAppSettingsSnapshot snapshot)
    {
        var host = snapshot.Get<string>("mail.smtpHost");
        if (host != null)
        {
            // The port defaults to 25 when it is unset.
            return new SmtpClient(host, snapshot.Get<int?>("mail.smtpPort") ?? 25);
        }

        var pickupDir = Directory.CreateDirectory(snapshot.Get<string>("mail.pickupDir") ?? Path.Combine(snapshot.DataDir(), "mails"));
        return new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickupDir.FullName };
    }
}
