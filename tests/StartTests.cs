/*
 * Tests starting and stopping the server. It checks an in-process start and stop, running the
 * built program under SIGTERM with JSON console output, and how the JSON console output joins and
 * filters lines. It also checks that startup services stop in reverse order despite failures and
 * timeouts.
 */
using System.Diagnostics;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.StartupServices;
using Server.Shell;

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
        installation.StopServer();

        // With no screenshots settings stored, the answer is disabled with null values.
        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await response.Content.ReadAsStringAsync());
        // After StopServer, the listener is gone, so the same client's request throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task MainRunsUntilSigtermWithJsonConsoleLines()
    {
        using var installation = new TestInstallation();
        // Runs the built program through dotnet with a settings path and JSON console output,
        // reading its standard output.
        using var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(Program).Assembly.Location, "--settings", installation.SettingsPath, "--json-console" },
            RedirectStandardOutput = true,
        })!;

        var lines = new List<string>();
        // Reads lines until the "Listening on" line; if output ends first, it throws and includes
        // the lines read so far.
        while (lines.LastOrDefault()?.Contains("Listening on") != true)
        {
            lines.Add(await process.StandardOutput.ReadLineAsync() ?? throw new InvalidOperationException(string.Join("\n", lines)));
        }

        // Sends SIGTERM with the kill command, so this test needs a system that has kill.
        Process.Start("kill", ["-TERM", process.Id.ToString()]).WaitForExit();
        lines.AddRange((await process.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        // The last two lines are the listening notice and the stop notice, each one JSON object;
        // the exit code is 0.
        Assert.Matches("""^\{"Type":"Info","Line":"Listening on http://127\.0\.0\.1:\d+\. Press Ctrl\+C to stop\."\}$""", lines[^2]);
        Assert.Matches("""^\{"Type":"Info","Line":"ManicTime Server .* stopped\."\}$""", lines[^1]);
        Assert.Contains("Application stopped.", File.ReadAllText(Path.Combine(installation.Dir, "logs", "ApplicationLog.txt")));
    }

    [Fact]
    public void JsonConsoleJoinsPartialLinesAndDropsOtherTypes()
    {
        var output = new StringWriter();
        // Console.Out is swapped for a StringWriter and restored in finally, so a failure cannot
        // leave other tests writing into it.
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            var writer = new JsonSerializedConsoleWriterOutput();
            // ContinueOnLine text is held back and joined with the next Error line into a single
            // object: "Disk " and "full" give "Disk full".
            writer.Write(ConsoleWriterEntryType.Error, "Disk ", ConsoleLineEnding.ContinueOnLine);
            // The Debug entry is dropped and does not break the pending partial line.
            writer.Write(ConsoleWriterEntryType.Debug, "ignored", ConsoleLineEnding.NewLine);
            writer.Write(ConsoleWriterEntryType.Error, "full", ConsoleLineEnding.NewLine);
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Contains("""{"Type":"Error","Line":"Disk full"}""" + Environment.NewLine, output.ToString());
        Assert.DoesNotContain("ignored", output.ToString());
    }

    [Fact]
    public async Task StartupServicesStopInReverseDespiteFailuresAndTimeouts()
    {
        var stopped = new List<string>();
        var controller = new StartupServiceController(
        [
            new Service("first", StartupServiceStartResult.Started, stopped),
            new Service("skipped", StartupServiceStartResult.NotStarted, stopped),
            new Service("failing", StartupServiceStartResult.Started, stopped),
            new Service("hanging", StartupServiceStartResult.Started, stopped),
        ]);

        // "skipped" returns NotStarted, so it is never stopped.
        await controller.StartAllServicesAsync(CancellationToken.None);
        await controller.StopAllServicesAsync(TimeSpan.FromMilliseconds(200), CancellationToken.None);

        // Stops run in reverse start order. The exception from "failing" does not prevent "first"
        // from stopping. "hanging" never finishes, yet the 200 ms limit lets the rest proceed.
        Assert.Equal(["hanging", "failing", "first"], stopped);
    }

    private class Service(string name, StartupServiceStartResult startResult, List<string> stopped) : IStartupService
    {
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) => Task.FromResult(startResult);

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            stopped.Add(name);
            if (name == "failing")
            {
                throw new InvalidOperationException();
            }

            if (name == "hanging")
            {
                // The delay ignores cancellation, so only the controller's timeout ends the wait.
                await Task.Delay(Timeout.Infinite, CancellationToken.None);
            }
        }
    }
}
