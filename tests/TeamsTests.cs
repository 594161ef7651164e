/*
 * Tests how users get their primary team and the helpers around that: a background run after
 * service startup, a direct updater call, a scheduler whose later call replaces a pending one, and
 * grouping users by primary team. They also check which WebCat API key provider the settings
 * select, that data-moving resources copy their source fields, and IsNullOrEmpty. Most tests build
 * their own TestInstallation and take services from its container. The other tests work on plain
 * objects only.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class TeamsTests
{
    [Fact]
    public async Task TeamSaveAfterStartUpdatesPrimaryTeams()
    {
        // Services are started before the team is saved, so the primary team must be set by work
        // running after startup, with no direct updater call in this test.
        using var installation = new TestInstallation();
        var services = installation.Get<StartupServiceController>();
        await services.StartAllServicesAsync(CancellationToken.None);
        var user = await installation.CreateUserAsync("ann", "secret");

        var team = await installation.Get<TeamDatabase>().SaveAsync(new Team { Name = "A", Members = [new TeamMember { UserId = user.UserId }] }, CancellationToken.None);

        // The primary team is set in the background, so the test polls every 100 ms for up to five
        // seconds and leaves the loop as soon as the stored PrimaryTeamId matches the team.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while ((await GetUserAsync(installation, user.UserId)).PrimaryTeamId != team.Id && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        // Services are stopped before the final read. If the deadline passed without a match, the
        // final assertion reports the failure.
        await services.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal(team.Id, (await GetUserAsync(installation, user.UserId)).PrimaryTeamId);
    }

    [Fact]
    public async Task UpdaterSetsPrimaryTeamFromTeamsThatMayBeOne()
    {
        using var installation = new TestInstallation();
        var users = new List<ServerUser>();
        foreach (var name in new[] { "keeps", "gets", "loses" })
        {
            users.Add(await installation.CreateUserAsync(name, "secret"));
        }

        var teams = installation.Get<TeamDatabase>();
        // keeps is in both teams with second as primary, gets is only in first with no primary,
        // and loses is in first only through a member entry carrying an environment id, with first
        // as primary.
        var first = await teams.SaveAsync(new Team { Name = "first", Members = [Member(users[0]), Member(users[1]), Member(users[2], "device")] }, CancellationToken.None);
        var second = await teams.SaveAsync(new Team { Name = "second", Members = [Member(users[0])] }, CancellationToken.None);
        await installation.Get<IUserDatabase>().SaveAsync(users[0].SetPrimaryTeamId(second.Id), CancellationToken.None);
        await installation.Get<IUserDatabase>().SaveAsync(users[2].SetPrimaryTeamId(first.Id), CancellationToken.None);

        await installation.Get<PrimaryTeamUpdater>().UpdateAsync(CancellationToken.None);

        // The expected values follow keeps, gets and loses in order: keeps stays on second because
        // it is still a member, gets is given first, and loses is cleared because its only
        // membership carries an environment id.
        Assert.Equal([second.Id, first.Id, null], (await installation.Get<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Select(a => a.PrimaryTeamId));
    }

    [Fact]
    public async Task LaterScheduleReplacesPendingOneAndStopEndsIt()
    {
        using var installation = new TestInstallation();
        var user = await installation.CreateUserAsync("ann", "secret");
        await installation.Get<TeamDatabase>().SaveAsync(new Team { Name = "A", Members = [Member(user)] }, CancellationToken.None);
        var scheduler = installation.Get<PrimaryTeamUpdaterScheduler>();

        // The one-minute schedule replaces the pending 100 ms one, so nothing has run when the 500
        // ms wait ends. StopAsync must then finish within two seconds despite the pending minute,
        // or WaitAsync throws TimeoutException.
        scheduler.Schedule(TimeSpan.FromMilliseconds(100));
        scheduler.Schedule(TimeSpan.FromMinutes(1));
        await Task.Delay(500);
        await scheduler.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));

        // A null primary team shows the 100 ms run never happened.
        Assert.Null((await GetUserAsync(installation, user.UserId)).PrimaryTeamId);
    }

    [Fact]
    public void GroupByPrimaryTeamLeavesOutUsersWithoutKnownTeam()
    {
        var teamById = new Dictionary<int, Team> { [1] = new() { Id = 1 }, [2] = new() { Id = 2 } };
        // Primary ids 1, 2, null, 3, 1: null has no team, and 3 is not in teamById.
        var users = new int?[] { 1, 2, null, 3, 1 }.Select(a => new ServerUser { PrimaryTeamId = a }).ToArray();

        var groups = users.GroupByPrimaryTeam(a => a, teamById).ToArray();

        // Groups come out in first-seen order, team 1 then team 2. The users with null and 3 are
        // left out, and team 1's group holds users[0] and users[4].
        Assert.Equal([teamById[1], teamById[2]], groups.Select(a => a.Key));
        Assert.Equal([users[0], users[4]], groups[0]);
    }

    [Fact]
    public async Task CloudWebCatApiKeyIsRereadAfterSettingsChange()
    {
        using var installation = new TestInstallation(settings =>
        {
            // With multitenancy enabled the container supplies the cloud provider, which takes the
            // key from the automaticCategoryAssignment settings.
            settings["multitenancy"]!["enabled"] = true;
            settings["automaticCategoryAssignment"] = new JObject { ["apiKey"] = "first" };
        });
        var provider = installation.Get<IWebCatApiKeyProvider>();
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Equal("first", await provider.GetApiKeyAsync());

        // The key is changed through a global-scope updater. The same provider instance must then
        // return the new value, so it cannot keep the first read.
        using (var updater = await installation.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("automaticCategoryAssignment.apiKey", "second");
            await updater.CommitAsync();
        }

        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task Md5WebCatApiKeyWithoutLicenceIsNull()
    {
        using var installation = new TestInstallation();
        var provider = installation.Get<IWebCatApiKeyProvider>();

        // Default settings select the MD5 provider, and with no licence it yields no key.
        Assert.IsType<Md5WebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());
    }

    [Fact]
    public void DataMovingResourcesCopyTheirSource()
    {
        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create("oidc", "env", time, 7);
        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = ["a"], BillableFilterType = 2 });

        // Every field given to Create must come back unchanged, including the 7 widened to a long
        // Sequence.
        Assert.Equal(("oidc", "env", time, 7L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));
        Assert.Equal((3, "h", "n", "a", 2), (report.Id, report.Hash, report.Name, report.TagCombinations.Single(), report.BillableFilterType));
    }

    /// <summary>
    /// Both null and an empty array count as empty; only a list with an element does not.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(new int[0], true)]
    [InlineData(new[] { 1 }, false)]
    public void IsNullOrEmpty(int[]? list, bool expected) => Assert.Equal(expected, list.IsNullOrEmpty());

    /// <summary>
    /// Leaving environmentId null makes an ordinary member. Passing one makes a member entry tied
    /// to that environment.
    /// </summary>
    private static TeamMember Member(ServerUser user, string environmentId = null) => new() { UserId = user.UserId, EnvironmentId = environmentId };

    /// <summary>
    /// Single throws unless exactly one user comes back for the id.
    /// </summary>
    private static async Task<ServerUser> GetUserAsync(TestInstallation installation, int userId) =>
        (await installation.Get<IUserDatabase>().GetUsersAsync(CancellationToken.None, userId)).Single();
}
