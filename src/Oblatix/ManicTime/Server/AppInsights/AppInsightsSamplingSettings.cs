/*
 * Sampling options read through IOptions. A null Percentage leaves sampling off, and the other
 * fields only refine it when it is on.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }

        public string[] ExcludedTypes { get; set; }

        public string[] ExcludedCategories { get; set; }

        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
