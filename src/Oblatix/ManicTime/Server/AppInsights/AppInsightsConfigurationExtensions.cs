/*
 * At startup, reads the sampling settings and, when a percentage is configured, rebuilds the
 * processor chain of the default Application Insights telemetry sink. The optional extended
 * processor is added ahead of fixed-rate sampling, so excluded items already carry
 * SamplingPercentage 100 when they reach the sampler.
 */
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
            // A null Percentage fails this pattern, so the chain is left as it is and nothing is
            // logged. 25.0 enables sampling; 150.0 is ignored in the same way as null.
            if (settings.Percentage is >= 0.0 and <= 100.0)
            {
                var telemetryProcessorChainBuilder = app.ApplicationServices.GetService<Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

                // The extended processor is added only when at least one of its two filters is
                // configured.
                if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null)
                {
                    telemetryProcessorChainBuilder.Use(a => new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }

                // UseSampling takes excluded types as one semicolon-separated string, e.g.
                // ["Event","Exception"] becomes "Event;Exception".
                var excludedTypes = settings.ExcludedTypes is null ? null : string.Join(";", settings.ExcludedTypes);

                telemetryProcessorChainBuilder.UseSampling(
                    settings.Percentage.Value
                    , excludedTypes);

                // Build installs the chain on the sink; the Use calls have no effect until it
                // runs.
                telemetryProcessorChainBuilder.Build();

                var loggerFactory = app.ApplicationServices.GetService<ILoggerFactory>();
                var logger = loggerFactory.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
                // The settings are logged as single-line JSON.
                logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None));
            }

            return app;
        }
    }
}
