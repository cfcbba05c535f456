/*
 * Exposes the settings handed to clients, read from a settings snapshot. At present that is only
 * the Licensing entry, which is null when the key is absent.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public static class ClientSettingsExtensions
{
    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot);
}

/// <summary>
/// The settings that the server hands to its clients.
/// </summary>
public class ClientSettings
{
    private readonly IGlobalAppSettingsSnapshot _snapshot;

    public ClientSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        _snapshot = snapshot;
    }

    /// <summary>
    /// Always returns an object; only the Licensing value inside it may be null.
    /// </summary>
    public GlobalClientSettings? DeserializeGlobal() => new(_snapshot.Get<LicensingSettings>(LicensingSettings.RootKey));
}

public record GlobalClientSettings(LicensingSettings? Licensing);

public class LicensingSettings
{
    public const string RootKey = "Licensing";

    public string? License { get; set; }
}
