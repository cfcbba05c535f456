/*
 * Reads the Application Insights sampling settings from options. When a percentage from 0 to 100
 * is set, it rebuilds the default telemetry sink's processor chain: first an optional
 * ExtendedSamplingTelemetryProcessor, then fixed-rate sampling. It then logs the settings as JSON.
 * With no percentage, or one outside that range, the chain is left alone.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;
using static System.String;

namespace Oblatix.ManicTime.Server.AppInsights; 

public class AppInsightsSamplingSettings {
	public double? Percentage { get; set; }
	public string[]? ExcludedTypes { get; set; }
	public string[]? ExcludedCategories { get; set; }
	public Microsoft.ApplicationInsights.DataContracts.SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public static class AppInsightsConfigurationExtensions {
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app) {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null percentage fails this pattern, and so does 150, so sampling stays off; 0 and 100
        // are both accepted.
        if (settings.Percentage is >= 0 and <= 100) {
            var telemetryConfig = app.ApplicationServices.GetService<TelemetryConfiguration>();
            var builder = telemetryConfig!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            
            // This processor is added before sampling, so it can mark each item before the
            // sampling step sees it.
            if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null) {
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

            // ExcludedTypes ["Request","Trace"] becomes "Request,Trace"; when ExcludedTypes is
            // null, no types are passed.
            string? excludedTypes = settings.ExcludedTypes is not null ? Join(",", settings.ExcludedTypes) : null;
            builder.UseSampling(settings.Percentage.Value, excludedTypes: excludedTypes);

            // Build puts the processors added above into the sink's chain.
            builder.Build();

            var loggerFactory = app.ApplicationServices.GetService<ILoggerFactory>();
            var logger = loggerFactory!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}
