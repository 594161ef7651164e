/*
 * Wraps a generic host running Kestrel so the server can be started and stopped from synchronous
 * code. Initialize must run before Url, Start or Stop, since each of them uses the host it builds.
 * Start logs a failure and reports it as false, and Stop blocks until the host has shut down.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// ASP.NET Core's host on Kestrel, at the settings' listen URL, with the program's container as the parent
/// of its services. The startup class is made with the container and the extra controller assemblies.
/// </summary>
public class WebHost(GlobalAppSettings appSettings, IContainer container) : IWebHost, IDisposable
{
    private IHost _host;

    /// <summary>
    /// Gives the first address Kestrel bound, or null when the server exposes no address feature.
    /// </summary>
    public string Url => _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // Host services resolve from a child scope of the program's container, and the given file
        // writer is the only logger provider. TStartup needs a constructor that takes the
        // container and the assembly array.
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container))
            .ConfigureServices(services => services.AddSingleton<ILoggerFactory>(new LoggerFactory([fileLoggerWriter])))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(appSettings.GetSnapshot().Get<string>("urls"))
                .UseStartup(_ => (TStartup)Activator.CreateInstance(typeof(TStartup), container, additionalControllerAssemblies)))
            .Build();
    }

    public bool Start()
    {
        try
        {
            _host.Start();
            return true;
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return false;
        }
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
        _host.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Does nothing when Initialize never ran.
    /// </summary>
    public void Dispose() => _host?.Dispose();
}
