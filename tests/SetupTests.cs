/*
 * Tests the setup endpoints on a running installation. It checks saving and showing screenshot
 * settings, the effect of OpenIdConnect, refusal for a user without the operation, and the stored
 * deployment. It also checks the status code checkUser gives per authentication type and the
 * downloadable tracker settings file.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class SetupTests
{
    /// <summary>
    /// Cases, traced against stored settings of enabled, /old and 7 days. When isPathDefault is
    /// false, /shots and 30 are saved. When it is true, dir becomes null. When screenshots are
    /// disabled, only enabled changes, and /old and 7 are kept despite the query.
    /// </summary>
    [Theory]
    [InlineData("screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30", """{"enabled":true,"dir":"/shots","keepDays":30}""")]
    [InlineData("screenshotsEnabled=true&path=/shots&isPathDefault=true&daysLimitValue=30", """{"enabled":true,"dir":null,"keepDays":30}""")]
    [InlineData("screenshotsEnabled=false&path=/shots&isPathDefault=false&daysLimitValue=30", """{"enabled":false,"dir":"/old","keepDays":7}""")]
    public async Task ScreenshotsSettingsAreSavedAndShown(string query, string expected)
    {
        using var installation = new TestInstallation(settings => settings["screenshots"] = JObject.Parse("""{"enabled":true,"dir":"/old","keepDays":7}"""));
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        (await client.PostAsync("ui-api/screenshotsSettings?" + query, null)).EnsureSuccessStatusCode();

        Assert.Equal(expected, await client.GetStringAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task OpenIdConnectShowsOnlyEnabledAndSavesNothing()
    {
        // Both settings are in place before the server starts, so it starts already in
        // OpenIdConnect mode with screenshots enabled.
        using var installation = new TestInstallation(settings =>
        {
            settings["authenticationType"] = "OpenIdConnect";
            settings["screenshots"] = JObject.Parse("""{"enabled":true,"dir":"/old","keepDays":7}""");
        });
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");
        var before = File.ReadAllText(installation.SettingsPath);

        (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

        // Under OpenIdConnect, only enabled is shown, and dir and keepDays are null. The POST of
        // false succeeds, but enabled stays true and the file is unchanged.
        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", await client.GetStringAsync("ui-api/screenshotsSettings"));
        Assert.Equal(before, File.ReadAllText(installation.SettingsPath));
    }

    [Fact]
    public async Task UserWithoutTheOperationIsRefused()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await installation.CreateUserAsync("plain", "secret");
        await TestInstallation.SignInAsync(client, "plain", "secret");

        // All five setup endpoints, read and write, answer 403 for a user without the operation.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup/checkUser?clientUsername=plain")).StatusCode);
    }

    [Fact]
    public async Task SetupAnswersTheStoredDeployment()
    {
        using var installation = new TestInstallation(settings => settings["deployment"] = JObject.Parse("""{"server":{"url":"https://tracker.example","password":"p"}}"""));
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        // The stored deployment object is returned as it is, server password included.
        var deployment = JObject.Parse(await client.GetStringAsync("ui-api/setup"));

        Assert.Equal("https://tracker.example", deployment["server"]!["url"]);
        Assert.Equal("p", deployment["server"]!["password"]);
    }

    /// <summary>
    /// Under ManicTime, an empty or unknown name gives 2, Alice gives 0 and the locked user gives
    /// 1. Under Windows, both name forms give 2, even though Alice exists.
    /// </summary>
    [Theory]
    [InlineData("ManicTime", "", 2)]
    [InlineData("ManicTime", "nobody", 2)]
    [InlineData("ManicTime", "Alice", 0)]
    [InlineData("ManicTime", "Locked", 1)]
    [InlineData("Windows", "DOMAIN\\alice", 2)]
    [InlineData("Windows", "alice", 2)]
    public async Task CheckUserAnswersTheUsersStatus(string authenticationType, string username, int expected)
    {
        using var installation = new TestInstallation(settings => settings["authenticationType"] = authenticationType);
        using var client = installation.StartServer();
        await installation.CreateUserAsync("Alice", "secret");
        var locked = await installation.CreateUserAsync("Locked", "secret");
        // Setting LockSecret and saving again turns the created user into a locked one.
        locked.LockSecret = "lock";
        await installation.Get<IUserDatabase>().SaveAsync(locked, CancellationToken.None);
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        // Escaping keeps the backslash in "DOMAIN\alice" and the empty name intact in the query.
        var status = await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(username));

        // The body is the bare number, with no JSON wrapping.
        Assert.Equal(expected.ToString(), status);
    }

    [Fact]
    public async Task TrackerSettingsFileTakesTheServerUrlFromTheRequest()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        // POST without a body returns an attachment named ManicTimeTrackerSettings.json.
        var response = await client.PostAsync("ui-api/setup", null);

        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", string.Join(",", response.Content.Headers.GetValues("Content-Disposition")));
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The file's server url is the scheme, host and port the request reached, not a stored
        // value, and _override is "forbid".
        Assert.Equal(client.BaseAddress!.GetLeftPart(UriPartial.Authority), file["server"]!["url"]);
        Assert.Equal("forbid", file["_override"]);
    }
}
