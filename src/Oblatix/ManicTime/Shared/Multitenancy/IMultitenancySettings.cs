/*
 * Reads the multitenancy switch from configuration at each access, and a missing key reads as
 * false.
 */
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>The setting Multitenancy:Enabled (off unless set).</summary>
public class MultitenancySettings(IConfiguration configuration) : IMultitenancySettings
{
    public bool Enabled => configuration.GetValue<bool>("Multitenancy:Enabled");
}
