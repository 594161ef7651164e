/*
 * Marks some telemetry so that it is not sampled away: trace items at or above a severity
 * threshold, and items whose "CategoryName" property starts with an excluded prefix, get
 * SamplingPercentage set to 100. Every item, marked or not, is then passed to the next processor.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            // Either condition is enough. Items that do not support sampling are forwarded without
            // any change.
            if (telemetry is ISupportSampling samplingTelemetry
                && (IsExcludedSeverityLevel(telemetry)
                || IsExcludedCategory(telemetry)))
            {
                samplingTelemetry.SamplingPercentage = 100.0;
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue
                && telemetry is TraceTelemetry trace)
            {
                // Comparison follows enum order, so a Warning threshold matches Warning, Error and
                // Critical traces. A trace with no severity compares as false.
                return trace.SeverityLevel >= _excludedMinSeverityLevel;
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // Matching is a case-insensitive prefix test. For example, an excluded
            // "Microsoft.AspNetCore" matches the category "microsoft.aspnetcore.Hosting". A null
            // or empty exclusion list, or a missing or blank category, gives false.
            if (_excludedCategories?.Any() == true
                && telemetry is ISupportProperties propTelemetry
                && propTelemetry.Properties.TryGetValue("CategoryName", out var telemetryCategoryName)
                && !string.IsNullOrWhiteSpace(telemetryCategoryName))
            {
                return _excludedCategories
                    .Any(a => telemetryCategoryName.StartsWith(
                        a,
                        StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }
    }
}
