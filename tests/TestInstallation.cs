using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;

namespace Tests;

/// <summary>
/// A fresh installation: its own settings file, data folder and PostgreSQL database; the program's container
/// on it, and the server started by the program's own start code on a free loopback port.
/// </summary>
public sealed class TestInstallation : IDisposable
{
    private const string AdminConnectionString = "Host=localhost;Username=postgres;Password=postgres;Database=postgres";

    /// <summary>
    /// The keys made from the installation secret are process-wide, so installations side by side share one.
    /// </summary>
    private static readonly string InstallationSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
    private readonly string _database = "test_" + Guid.NewGuid().ToString("N");
    private readonly Lazy<IServiceProvider> _services;
    private WebHostController _controller;

    public TestInstallation(Action<JObject> configure = null)
    {
        Dir = Directory.CreateTempSubdirectory("server-test-").FullName;
        using (var connection = new NpgsqlConnection(AdminConnectionString))
        {
            connection.Open();
            new NpgsqlCommand($"CREATE DATABASE {_database}", connection).ExecuteNonQuery();
        }

        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        settings["urls"] = "http://127.0.0.1:0";
        settings["dataDir"] = Path.Combine(Dir, "data");
        settings["logsDir"] = Path.Combine(Dir, "logs");
        settings["database"]!["connectionString"] = new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = _database }.ToString();
        settings["installationSecret"] = InstallationSecret;
        configure?.Invoke(settings);
        SettingsPath = Path.Combine(Dir, "settings.json");
        File.WriteAllText(SettingsPath, settings.ToString());
        AppSettings = new GlobalAppSettings(SettingsPath);
        _services = new(() =>
        {
            // As the start makes the data folder and sets these before the container is built.
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
            return AutofacConfiguratorFactory.Create(AppSettings, Arguments).Configure();
        });
    }

    public string Dir { get; }

    public string SettingsPath { get; }

    public GlobalAppSettings AppSettings { get; }

    public ServerStartupArguments Arguments => ServerStartupArguments.Parse(["--settings", SettingsPath]);

    /// <summary>
    /// The program's container, built as the start builds it.
    /// </summary>
    public IServiceProvider Services => _services.Value;

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Starts the server as Main does and returns a client for its URL.
    /// </summary>
    public HttpClient StartServer()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "logs"));
        _controller = new WebHostController(AppSettings, new FileLoggerWriter(Path.Combine(Dir, "logs", "ApplicationLog.txt")), () => TimeSpan.Zero);
        var url = _controller.Initialize<Startup>(Arguments, [typeof(TestInstallation).Assembly], start: true);
        return new HttpClient { BaseAddress = new Uri(url) };
    }

    public void StopServer()
    {
        _controller.Stop("Test finished");
        _controller = null;
    }

    /// <summary>
    /// A native user with the password, in the server roles named.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(string username, string password, params string[] roles)
    {
        var user = await Get<IUserDatabase>().SaveAsync(
            ServerUser.CreateNew("ManicTime", username.ToLowerInvariant(), username, username, password: Get<PasswordHasher>().HashPassword(password)),
            CancellationToken.None);
        foreach (var role in roles)
        {
            await Get<ServerRoleDatabase>().AddUserToServerRoleAsync(role, user.UserId, CancellationToken.None);
        }

        return user;
    }

    /// <summary>
    /// Signs in at the token endpoint and sends the bearer token with the client's later requests.
    /// </summary>
    public static async Task SignInAsync(HttpClient client, string username, string password)
    {
        var response = await client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElementToken>())!.AccessToken;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public void Dispose()
    {
        _controller?.Stop("Test finished");
        (_services.IsValueCreated ? Services as IDisposable : null)?.Dispose();
        NpgsqlConnection.ClearAllPools();
        using (var connection = new NpgsqlConnection(AdminConnectionString))
        {
            connection.Open();
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection).ExecuteNonQuery();
        }

        Directory.Delete(Dir, true);
    }

    private record JsonElementToken(string AccessToken);
}
