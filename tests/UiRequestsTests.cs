/*
 * Starts the real server and posts JSON to ui-api/requests/ followed by a request class name,
 * using the three request types defined below. StartServer passes the test assembly to the server.
 * Each request class is marked with the access it needs, and the server hands the request to the
 * class's HandleAsync. The result may be a plain object or an async sequence.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Ui;

namespace Tests;

public class UiRequestsTests
{
    [Fact]
    public async Task AnonymousAuthenticatedAndStreamedRequests()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();

        var echo = await client.PostAsJsonAsync("ui-api/requests/EchoRequest", new { text = "hi" });
        // These three calls go out before sign-in, so CurrentUserRequest is refused and an unknown
        // name gives 404.
        var refused = await client.PostAsJsonAsync("ui-api/requests/CurrentUserRequest", new { });
        var unknown = await client.PostAsJsonAsync("ui-api/requests/NoSuchRequest", new { });
        // After sign-in the client sends the bearer token, and the same CurrentUserRequest is
        // accepted.
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");
        var user = await client.PostAsJsonAsync("ui-api/requests/CurrentUserRequest", new { });
        var lines = await client.PostAsJsonAsync("ui-api/requests/CountRequest", new { count = 3 });

        Assert.Equal("hi", (await echo.Content.ReadFromJsonAsync<EchoRequest>())!.Text);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // The username comes back as a JSON string, quotes included.
        Assert.Equal("\"admin@localhost\"", await user.Content.ReadAsStringAsync());
        // An async sequence is written as one camel-cased JSON object per line, each ending in a
        // newline.
        Assert.Equal("{\"number\":0}\n{\"number\":1}\n{\"number\":2}\n", await lines.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// Anonymous access with the request returned as the result, so the body reads back as an
/// EchoRequest carrying the posted text.
/// </summary>
[UiRequest(UiRequestAccess.Anonymous)]
public class EchoRequest : IUiRequest
{
    public string Text { get; set; }

    public Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken) => Task.FromResult<object>(this);
}

/// <summary>
/// Needs an authenticated caller; the user comes from IUserAccessor in the request's services.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public class CurrentUserRequest : IUiRequest
{
    public Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken) =>
        Task.FromResult<object>(services.GetRequiredService<IUserAccessor>().User.Username);
}

[UiRequest(UiRequestAccess.Anonymous)]
public class CountRequest : IUiRequest
{
    public int Count { get; set; }

    /// <summary>
    /// The sequence is handed back unenumerated inside the task, and the server enumerates it while
    /// writing the response.
    /// </summary>
    public Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken) => Task.FromResult<object>(CountAsync());

    private async IAsyncEnumerable<object> CountAsync()
    {
        for (var i = 0; i < Count; i++)
        {
            // Yield makes each item arrive asynchronously. A Count of 0 gives an empty sequence.
            await Task.Yield();
            yield return new { Number = i };
        }
    }
}
