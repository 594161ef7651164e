/*
 * Tests sign-in and telemetry. It checks that bearer tokens outlive a restart through persisted
 * data-protection keys, that a wrong password or missing operation is refused, and that a call
 * without a token gets a JSON 401 with a token link. It also tests the key repository's file
 * handling and, in isolation and in the running server, which telemetry is exempt from sampling.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.AppInsights;

namespace Tests;

public class SignInTests
{
    [Fact]
    public async Task TokenOpensEndpointsAndItsKeysSurviveARestart()
    {
        using var installation = new TestInstallation();
        AuthenticationHeaderValue token;
        using (var client = installation.StartServer())
        {
            await TestInstallation.SignInAsync(client, "admin@localhost", "admin");
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
            // The header is kept so that the same token can be sent to the restarted server.
            token = client.DefaultRequestHeaders.Authorization;
            installation.StopServer();
        }

        // Exactly one key file is written under data/server-identification, and it contains no
        // "<key" text, so the key is not stored as plain XML.
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(installation.Dir, "data", "server-identification")));
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
        using var restarted = installation.StartServer();
        restarted.DefaultRequestHeaders.Authorization = token;
        // The old token still works after the restart because the new process reads the same key
        // back.
        Assert.Equal(HttpStatusCode.OK, (await restarted.GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordAndMissingOperationAreRefused()
    {
        using var installation = new TestInstallation();
        await installation.CreateUserAsync("user@localhost", "secret");
        using var client = installation.StartServer();

        // A wrong password makes SignInAsync throw; a valid user without the operation then gets
        // 403.
        await Assert.ThrowsAsync<HttpRequestException>(() => TestInstallation.SignInAsync(client, "admin@localhost", "wrong"));
        await TestInstallation.SignInAsync(client, "user@localhost", "secret");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task CallWithoutTokenGetsTheTokenLink()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        // Asking for JSON makes the 401 come back as a JSON body instead of an empty response.
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        var response = await client.GetAsync("ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        // The link's relation is manictime/token, and its href is the server base address followed
        // by "token".
        Assert.Equal($$"""{"links":[{"rel":"manictime/token","href":"{{client.BaseAddress}}token"}]}""", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void KeyFilesAreEncryptedReadBackAndBrokenOnesRemoved()
    {
        using var installation = new TestInstallation();
        var repository = installation.Get<DataProtectionKeyRepository>();
        var dir = Path.Combine(installation.Dir, "data", "server-identification");
        var key = new XElement("key", new XAttribute("id", "1"));

        // Stores the element in an encrypted file under the friendly name.
        repository.StoreElement(key, "key-1");
        File.WriteAllText(Path.Combine(dir, "broken.xml"), "not encrypted");

        // Reading yields only the stored key, and the file that could not be decrypted is deleted
        // along the way.
        Assert.Equal(key.ToString(), Assert.Single(repository.GetAllElements()).ToString());
        Assert.False(File.Exists(Path.Combine(dir, "broken.xml")));
        // A friendly name containing "../" is rejected with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(key, "../key"));
    }

    [Fact]
    public void ExcludedCategoryAndSeverityAreKeptWhole()
    {
        var sent = new List<ITelemetry>();
        // Category "Api" and severity Warning are excluded from sampling.
        var processor = new ExtendedSamplingTelemetryProcessor(new Collector(sent), ["Api"], SeverityLevel.Warning);
        ITelemetry[] items =
        [
            new TraceTelemetry("a", SeverityLevel.Error),
            new TraceTelemetry("b", SeverityLevel.Information),
            new RequestTelemetry { Properties = { ["CategoryName"] = "api.Controllers" } },
            new RequestTelemetry { Properties = { ["CategoryName"] = "Other" } },
        ];

        foreach (var telemetry in items)
        {
            processor.Process(telemetry);
        }

        // All four items reach the next processor. The Error trace, at or above Warning, and the
        // "api.Controllers" request are marked 100 percent. The Information trace and the "Other"
        // request keep a null percentage.
        Assert.Equal(items, sent);
        Assert.Equal([100.0, null, 100.0, null], items.Select(a => ((ISupportSampling)a).SamplingPercentage));
    }

    [Fact]
    public async Task SamplingSettingsTurnSamplingOnAndKeepExcludedTypesWhole()
    {
        // One percent sampling, with Event and Exception telemetry excluded and the Api category
        // excluded.
        using var installation = new TestInstallation(settings => settings["appInsights"] = Newtonsoft.Json.Linq.JObject.Parse(
            """{"sampling":{"percentage":1,"excludedTypes":["Event","Exception"],"excludedCategories":["Api"]}}"""));
        using var client = installation.StartServer();

        var sampling = await client.GetFromJsonAsync<SampledEvents>("test/sampledEvents");
        installation.StopServer();

        // All 50 events arrive despite the one percent setting, because Event is excluded.
        Assert.Equal(50, sampling!.Kept);
        // No adaptive processor is in the chain, and the log records the effective sampling
        // settings with Percentage 1.0.
        Assert.DoesNotContain(nameof(AdaptiveSamplingTelemetryProcessor), sampling.Processors);
        Assert.Contains("Sampling enabled: {\"Percentage\":1.0", await File.ReadAllTextAsync(Path.Combine(installation.Dir, "logs", "ApplicationLog.txt")));
    }

    /// <summary>
    /// Stands as the next processor in the chain and records every item it receives.
    /// </summary>
    private class Collector(List<ITelemetry> sent) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => sent.Add(item);
    }

    private record SampledEvents(int Kept, string[] Processors);
}

/// <summary>
/// Sends 50 events through the running server's telemetry chain and tells how many reach its channel.
/// </summary>
public class SampledEventsController(TelemetryConfiguration configuration) : ControllerBase
{
    [HttpGet("test/sampledEvents")]
    public object Get()
    {
        var sent = new List<ITelemetry>();
        // Replaces the channel with one that collects into a list, so the count shows what
        // survived the chain.
        configuration.DefaultTelemetrySink.TelemetryChannel = new Channel(sent);
        for (var i = 0; i < 50; i++)
        {
            // Each event enters at the first processor, so the whole configured chain, sampling
            // included, handles it.
            configuration.DefaultTelemetrySink.TelemetryProcessors[0].Process(new EventTelemetry("e" + i));
        }

        return new { Kept = sent.Count, Processors = configuration.DefaultTelemetrySink.TelemetryProcessors.Select(a => a.GetType().Name) };
    }

    /// <summary>
    /// Records items instead of sending them; Flush and Dispose have nothing to release.
    /// </summary>
    private class Channel(List<ITelemetry> sent) : ITelemetryChannel
    {
        public bool? DeveloperMode { get; set; }

        public string EndpointAddress { get; set; }

        public void Send(ITelemetry item) => sent.Add(item);

        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }
}
