namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Mail templates: MJML files of these names in the mail messages folder.
/// </summary>
public static class MjmlTemplateNames
{
    public const string UserPasswordReset = "UserPasswordReset";

    public const string UserYourPasswordReset = "UserYourPasswordReset";
}
