using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class TelemetryProcessorChainBuilderExtensions
    {
        /// <summary>
        /// Application Insights' own fixed-rate sampling, never sampling out the excluded types.
        /// </summary>
        public static TelemetryProcessorChainBuilder UseSampling(this TelemetryProcessorChainBuilder builder, double samplingPercentage, string excludedTypes) =>
            Microsoft.ApplicationInsights.Extensibility.TelemetryProcessorChainBuilderExtensions.UseSampling(builder, samplingPercentage, excludedTypes);
    }
}
