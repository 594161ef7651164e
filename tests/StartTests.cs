namespace Tests;

public class StartTests
{
    [Fact]
    public async Task StartedServerAnswersAndStops()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();

        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");
        var response = await client.GetAsync("ui-api/screenshotsSettings");

        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await response.Content.ReadAsStringAsync());
    }
}
