/*
 * A telemetry processor that can set an item's sampling percentage to 100 and then passes every
 * item on to the next processor, whatever the outcome. An item is marked only when it supports
 * sampling and either is a trace at or above the configured minimum severity, or has a
 * CategoryName property that starts with one of the configured prefixes, ignoring case.
 * ConfigureAppInsights adds it ahead of the sampling step.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.AppInsights; 

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
	private readonly string[]? _excludedCategories;
    private readonly Microsoft.ApplicationInsights.DataContracts.SeverityLevel? _excludedMinSeverityLevel;

	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, Microsoft.ApplicationInsights.DataContracts.SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
		_excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
	}
	
    public void Process(ITelemetry telemetry) 
	{
        if (telemetry is ISupportSampling supportSampling)
		{
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
		}

        _next.Process(telemetry);
    }

  	private bool IsExcludedSeverityLevel(ITelemetry telemetry) 
  	{
        if(_excludedMinSeverityLevel is not null)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // With a minimum of Warning, Error and Critical traces match; a trace with no
                // severity set compares false.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }
        
  		return false;
    }

  	private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories is not null && _excludedCategories.Any())
        {
            if (telemetry is ISupportProperties supportProperties
                && supportProperties.Properties.TryGetValue("CategoryName", out var categoryName)
                && !string.IsNullOrWhiteSpace(categoryName))
            {
                // The prefix "Microsoft" matches the category "microsoft.AspNetCore.Hosting"; an
                // empty prefix matches any category.
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
