/*
 * Configures the ASP.NET Core services and the request pipeline around an Autofac container.
 * Controllers come from this assembly and any extra assemblies handed in. Several settings are
 * read from the container's GlobalAppSettings snapshot. Four exception types thrown by later
 * stages are turned into status codes with a JSON error body.
 */
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;

namespace Server.Shell;

/// <summary>
/// The web server: MVC with the Newtonsoft formatter, bearer tokens, data protection, telemetry and the
/// request pipeline.
/// </summary>
public class Startup(IContainer container, Assembly[] additionalControllerAssemblies)
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddControllers()
			.AddNewtonsoftJson()
			.ConfigureApplicationPartManager(manager =>
			{
				// Clearing the default parts limits controller discovery to this assembly, placed
				// first, plus the extra assemblies.
				manager.ApplicationParts.Clear();
				foreach (var assembly in additionalControllerAssemblies.Prepend(typeof(Startup).Assembly))
				{
					manager.ApplicationParts.Add(new AssemblyPart(assembly));
				}
			});
		// Built from the same assembly parts, so request types are looked up only in assemblies
		// that supply controllers.
		services.AddSingleton(provider => new RequestTypeCache(
			provider.GetRequiredService<ApplicationPartManager>().ApplicationParts.OfType<AssemblyPart>().Select(a => a.Assembly)));
		services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken();
		services.AddAuthorization();
		services.ConfigureDataProtection(container);
		services.AddHttpContextAccessor();
		// Adaptive sampling is off, so the only sampling is whatever the settings below configure.
		services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
		// When "appInsights.sampling" is absent, default-constructed settings are used.
		services.AddSingleton(Options.Create(
			container.Resolve<GlobalAppSettings>().GetSnapshot().Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new()));
	}

	public void Configure(IApplicationBuilder app)
	{
		// First in the pipeline, so it wraps every later stage, including the error mapping.
		app.UseMiddleware<RopcgResponseMiddleware>();
		// Maps UnauthorizedAccessException to 403 and NotFoundException to 404;
		// OperationValidationException and ArgumentException give 400. The body is {"error":
		// message}. Any other exception passes on unchanged.
		app.Use(async (context, next) =>
		{
			try
			{
				await next(context);
			}
			catch (Exception e) when (e is UnauthorizedAccessException or NotFoundException or OperationValidationException or ArgumentException)
			{
				context.Response.StatusCode = e switch
				{
					UnauthorizedAccessException => StatusCodes.Status403Forbidden,
					NotFoundException => StatusCodes.Status404NotFound,
					_ => StatusCodes.Status400BadRequest,
				};
				await context.Response.WriteAsJsonAsync(new { error = e.Message });
			}
		});
		app.UseRouting();
		app.UseAuthentication();
		// Placed after authentication, so the UI and the user-context middleware see the signed-in
		// user, and before authorization.
		app.UseUi();
		app.UseMiddleware<UserContextMiddleware>();
		app.UseAuthorization();
		app.ConfigureAppInsights();
		app.UseEndpoints(endpoints => endpoints.MapControllers());
	}
}
