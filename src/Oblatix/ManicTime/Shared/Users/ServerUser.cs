/*
 * Holds one user account and derives its display name, status and web visibility from the stored
 * flags. The methods that return a user go through With, which copies the instance and edits the
 * copy, so the caller must keep and save the returned user for the change to last. Unlock builds
 * on ResetPasswordHard, so unlocking also replaces the password, token and cookie secret and
 * stamps the password change time.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user account as stored in the users table, one column per settable property. The methods that return
/// a user change a copy; the void ones change this instance.
/// </summary>
public class ServerUser
{
    public int Id { get; set; }

    public string UserType { get; set; }

    public string UserKey { get; set; }

    public string Username { get; set; }

    public string DisplayName { get; set; }

    public string Email { get; set; }

    public bool EmailConfirmed { get; set; }

    public string Password { get; set; }

    public string Token { get; set; }

    public string CookieSecret { get; set; }

    public string LockSecret { get; set; }

    public Guid? PasswordResetSecret { get; set; }

    public DateTime? ExpiresPasswordReset { get; set; }

    public DateTime? LastPasswordChange { get; set; }

    public string PasswordSignatureFactor { get; set; }

    public string MailError { get; set; }

    public int? PrimaryTeamId { get; set; }

    public bool Archived { get; set; }

    public bool Deleted { get; set; }

    public DateTime? DisabledAtUtc { get; set; }

    public bool IsSystem { get; set; }

    /// <summary>
    /// Falls back to Username until a value is set; setting null brings the fallback back.
    /// </summary>
    public string UsernameOnWeb
    {
        get => _usernameOnWeb ?? Username;
        set => _usernameOnWeb = value;
    }

    public int Version { get; set; }

    public int UserId => Id;

    /// <summary>
    /// When the pending password reset was asked for: it expires a day later.
    /// </summary>
    public DateTime? PasswordResetDate => ExpiresPasswordReset?.AddDays(-1);

    /// <summary>
    /// A null or empty display name falls back to Username.
    /// </summary>
    public string Name => string.IsNullOrEmpty(DisplayName) ? Username : DisplayName;

    public string UsernameShouldNeverBeUsedInReports => Username;

    public bool IsDisabled => DisabledAtUtc != null;

    public bool IgnoreOnWeb => IsDisabled || IsSystem || Deleted;

    /// <summary>
    /// Disabled and deleted both report Disabled and win over Archived; for example, an archived
    /// user with DisabledAtUtc set reports Disabled.
    /// </summary>
    public Status Status => IsDisabled || Deleted ? Status.Disabled : Archived ? Status.Archived : Status.Enabled;

    private string _usernameOnWeb;

    /// <summary>
    /// Leaves Id at 0 and every flag false; the reset secret, the dates and the mail error stay
    /// null.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string email = null,
        string password = null, string token = null, string cookieSecret = null, string lockSecret = null, int version = 0,
        int? primaryTeamId = null) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = email,
            Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, Version = version,
            PrimaryTeamId = primaryTeamId,
        };

    /// <summary>
    /// A null e-mail keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string email = null) => With(a =>
    {
        a.Username = username;
        a.DisplayName = displayName;
        a.UserKey = userKey;
        a.Email = email ?? a.Email;
    });

    public ServerUser Archive() => With(a => a.Archived = true);

    /// <summary>
    /// Stamps the current UTC time; IsDisabled then turns true, and Status reports Disabled.
    /// </summary>
    public ServerUser Deactivate() => With(a => a.DisabledAtUtc = DateTime.UtcNow);

    public ServerUser Delete() => With(a => a.Deleted = true);

    public ServerUser Lock(string lockSecret) => With(a => a.LockSecret = lockSecret);

    /// <summary>
    /// ResetPasswordHard runs first, then the lock is cleared on that copy, so both changes land in
    /// one returned user.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret).With(a => a.LockSecret = null);

    /// <summary>
    /// Also stamps LastPasswordChange with the current UTC time.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => With(a =>
    {
        a.Password = password;
        a.Token = token;
        a.CookieSecret = cookieSecret;
        a.LastPasswordChange = DateTime.UtcNow;
    });

    public ServerUser RemoveResetPassword() => With(a =>
    {
        a.PasswordResetSecret = null;
        a.ExpiresPasswordReset = null;
    });

    public ServerUser SetMailError(string mailError) => With(a => a.MailError = mailError);

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(a => a.PrimaryTeamId = primaryTeamId);

    public void Rename(string newDisplayName, string newUsername)
    {
        DisplayName = newDisplayName;
        Username = newUsername;
    }

    public void SetDetailsFromActiveDirectory(WindowsUserDetails details)
    {
        Username = details.Username;
        // Username is always overwritten, but a null display name or e-mail from the directory
        // keeps the current value.
        DisplayName = details.DisplayName ?? DisplayName;
        Email = details.Email ?? Email;
    }

    [SupportedOSPlatform("windows")]
    public void SetDisplayName(UserPrincipal principal) => DisplayName = principal.DisplayName;

    /// <summary>
    /// Unlocks the account, as the code mailed to the user does, and signs out its sessions.
    /// </summary>
    public void UnlockWithCode()
    {
        LockSecret = null;
        // A new random secret replaces the old one, formatted with N as 32 hex digits without
        // hyphens.
        CookieSecret = Guid.NewGuid().ToString("N");
    }

    public bool IsWindowsUser() => UserType == "Windows";

    public bool IsEmailConfirmed() => EmailConfirmed;

    public bool IsLocked() => LockSecret != null;

    public bool UsesPassword() => Password != null;

    private ServerUser With(Action<ServerUser> change)
    {
        // MemberwiseClone is shallow but keeps the runtime type, so a ReadServerUser copy stays a
        // ReadServerUser. Its fields, _usernameOnWeb included, start equal to this instance, and
        // assigning them on the copy leaves this one unchanged.
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}
