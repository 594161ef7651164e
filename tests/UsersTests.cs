/*
 * Exercises UserService against a fresh TestInstallation per test, which supplies the service, the
 * user database, a password hasher and a mail folder under its Dir. Each test first acts through
 * the service, or through installation.CreateUserAsync for a user with a password, and captures
 * results or stored rows as it goes. It asserts on them only at the end. The tests cover Windows
 * user lookup and creation, invite locking and unlocking, argument checks, password reset mails
 * and expiry, and email, mail error and primary team updates.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class UsersTests
{
    /// <summary>
    /// Never-cancelled token for calls meant to run to completion; the unlock test passes an
    /// already-cancelled token instead.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task NewSourcesAreCreatedAndArchivedPastTheLicenceLimit()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        // The lookup delegate supplies Ann's name and email, which the service copies into the new
        // user; bob's constructor gets no delegate.
        var ann = new WindowsUser("S-1-5-21-1", @"DOMAIN\ann", (_, _) => Task.FromResult<UserDetails?>(new UserDetails("Ann", "ann@example.com")));

        var created = await service.GetOrCreateUserAsync(ann, None);
        // The second Windows user created in this installation comes back archived while Ann stays
        // active.
        var bob = (await service.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-2", @"DOMAIN\bob"), None)).User;
        // The batch result keeps input order: bob, then Ann. Ann is matched by her SID
        // "S-1-5-21-1" despite the new username, and the stored username becomes DOMAIN\ann2.
        var users = await service.GetOrCreateUsersAsync([new WindowsUser("S-1-5-21-2", @"DOMAIN\bob"), new WindowsUser("S-1-5-21-1", @"DOMAIN\ann2")], None);

        Assert.False(created.IsExisting);
        Assert.Equal(("Ann", "ann@example.com", false), (created.User.Name, created.User.Email, created.User.Archived));
        Assert.True(bob.Archived);
        Assert.Equal([bob.UserId, created.User.UserId], users.Select(a => a.UserId));
        Assert.Equal(@"DOMAIN\ann2", (await service.GetAsync(ann, None))!.Username);
        // A ManicTime user with an unknown email is not created on demand but raises
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(new ManicTimeUser("nobody@example.com"), None));
    }

    [Fact]
    public async Task InvitedUserIsUnlockedOnlyWithItsSecretAndLockedAgain()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();

        // The address is capitalised here but lower-case below, so a successful unlock shows that
        // lookup by email ignores case.
        var invited = await service.CreateUserAsync(service.CreateUserSource("Ann@example.com", "Ann", lockSecret: "code"), None);
        var wrongSecret = await service.UnlockUserAsync(new ManicTimeUser("ann@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "other"), None);
        // The cancelled token still yields an unlocked user, so the assertions expect this call to
        // finish despite cancellation.
        var unlocked = await service.UnlockUserAsync(new ManicTimeUser("ann@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "code"), new CancellationToken(true));
        var locked = await service.LockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "again"), None);

        Assert.True(invited.IsLocked());
        Assert.Null(wrongSecret);
        Assert.False(unlocked!.IsLocked());
        // The password is stored as a hash, while token, cookie secret and lock secret are stored
        // encrypted with TripleDesCrypto.
        Assert.True(installation.Get<PasswordHasher>().VerifyPassword(unlocked.Password, "pw"));
        Assert.Equal(("t", "c"), (TripleDesCrypto.DecryptString(unlocked.Token), TripleDesCrypto.DecryptString(unlocked.CookieSecret)));
        Assert.Equal("again", TripleDesCrypto.DecryptString(locked!.LockSecret));
        Assert.Null(await service.LockUserAsync(new ManicTimeUser("nobody@example.com", lockSecret: "x"), None));
    }

    [Fact]
    public async Task MissingArgumentsAreRefused()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();

        // Refused cases: an invite without a lock secret, an invalid address, locking without a
        // secret, and unlocking with a secret but no password or token.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(new ManicTimeUser("ann@example.com"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(new ManicTimeUser("not an address", lockSecret: "code"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => service.LockUserAsync(new ManicTimeUser("ann@example.com"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => service.UnlockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "code"), None));
    }

    [Fact]
    public async Task ForgottenPasswordIsMailedResetAndExpires()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var database = installation.Get<IUserDatabase>();
        var user = await installation.CreateUserAsync("ann@example.com", "pw");
        // Confirming and changing Email makes the mail go to Email, not to the username used for
        // lookup.
        user.EmailConfirmed = true;
        user.Email = "ann.private@example.com";
        await database.SaveAsync(user, None);

        var forgotten = await service.ForgetPasswordAsync(new ManicTimeUser("ann@example.com"), None);
        var stored = (await database.GetUsersAsync(None, user.UserId)).Single();
        // Removing "=\r\n" undoes quoted-printable soft line breaks, so the secret is not split
        // across lines when searched.
        var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(installation.Dir, "data", "mails")))).Replace("=\r\n", "");
        // The first sweep keeps the fresh reset. Backdating its expiry by one hour makes the
        // second sweep clear PasswordResetSecret.
        await service.RemoveAllExpiredPasswordResetsAsync(None);
        var kept = (await database.GetUsersAsync(None, user.UserId)).Single();
        kept.ExpiresPasswordReset = DateTime.UtcNow.AddHours(-1);
        await database.SaveAsync(kept, None);
        await service.RemoveAllExpiredPasswordResetsAsync(None);

        Assert.Equal(forgotten!.PasswordResetSecret, stored.PasswordResetSecret);
        Assert.Contains("To: ann.private@example.com", mail);
        Assert.Contains(forgotten.PasswordResetSecret.ToString(), mail);
        Assert.Equal(forgotten.PasswordResetSecret, kept.PasswordResetSecret);
        Assert.Null((await database.GetUsersAsync(None, user.UserId)).Single().PasswordResetSecret);
        // An unknown user yields null here rather than an exception.
        Assert.Null(await service.ForgetPasswordAsync(new ManicTimeUser("nobody@example.com"), None));
    }

    [Fact]
    public async Task PasswordResetsAreStoredAndMailed()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var user = await installation.CreateUserAsync("ann@example.com", "pw");

        await service.ResetPasswordAsync(new ManicTimeUser("ann@example.com"), None);
        var reset = (await installation.Get<IUserDatabase>().GetUsersAsync(None, user.UserId)).Single();
        // The plain reset keeps a password and sets a signature factor. The hard reset clears the
        // password and replaces the cookie secret. Each call writes one mail file, hence two.
        await service.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com"), None);
        var hardReset = (await installation.Get<IUserDatabase>().GetUsersAsync(None, user.UserId)).Single();

        Assert.NotNull(reset.PasswordSignatureFactor);
        Assert.NotNull(reset.Password);
        Assert.Null(hardReset.Password);
        Assert.NotEqual(reset.CookieSecret, hardReset.CookieSecret);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(installation.Dir, "data", "mails")).Length);
    }

    [Fact]
    public async Task EmailMailErrorAndPrimaryTeamAreSaved()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var user = await installation.CreateUserAsync("ann@example.com", "pw");
        var invited = await service.CreateUserAsync(new ManicTimeUser("bob@example.com", lockSecret: "code"), None);
        var windowsUser = (await service.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-3", @"DOMAIN\carl"), None)).User;

        // Changing the email rewrites Username and UserKey too, keeps the password hash and issues
        // a new token.
        await service.ChangeUserEmailAsync(user.UserId, "ann@new.example.com", None);
        await service.SetMailErrorAsync(invited.UserId, "Mailbox full", None);
        var primaryTeamSet = await service.SetPrimaryTeamAsync(user.UserId, 5);
        // The assertions index rows by position, expecting them in the order of the ids passed.
        var users = await installation.Get<IUserDatabase>().GetUsersAsync(None, user.UserId, invited.UserId);

        Assert.Equal(("ann@new.example.com", "ann@new.example.com", user.Password), (users[0].Username, users[0].UserKey, users[0].Password));
        Assert.NotEqual(user.Token, users[0].Token);
        Assert.Equal("Mailbox full", users[1].MailError);
        Assert.Equal(5, primaryTeamSet!.PrimaryTeamId);
        // With an unknown id, SetPrimaryTeamAsync returns null, ChangeUserEmailAsync throws
        // NotFoundException and SetMailErrorAsync throws ArgumentException.
        Assert.Null(await service.SetPrimaryTeamAsync(999, 5));
        await Assert.ThrowsAsync<NotFoundException>(() => service.ChangeUserEmailAsync(999, "x@example.com", None));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetMailErrorAsync(999, "x", None));
        // A mail error is accepted for the invited user but refused with InvalidOperationException
        // for a user created with a password and for a Windows user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(user.UserId, "x", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(windowsUser.UserId, "x", None));
    }
}
