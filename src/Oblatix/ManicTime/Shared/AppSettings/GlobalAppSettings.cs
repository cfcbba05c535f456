/*
 * Keeps settings as JSON objects, one file per scope, loaded from disk each time a snapshot or
 * updater is requested. A global scope with no file yet starts from the GlobalSettings
 * configuration section. Snapshots read the object as it was loaded. Updaters change an in-memory
 * object and CommitAsync writes it whole. A process-wide semaphore, taken in GetUpdaterAsync,
 * allows only one updater at a time until it is disposed.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings kept as JSON documents, one file per scope under the data directory. The global scope
/// starts from the "GlobalSettings" section of the configuration.
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// Static, so it serializes updaters across every scope and instance; an updater that is never
    /// disposed blocks all later ones.
    /// </summary>
    private static readonly SemaphoreSlim UpdateLock = new(1, 1);
    private readonly IConfiguration _configuration;

    public GlobalAppSettings(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// A relative value, or the default Data, is resolved against the process's current directory
    /// on each read.
    /// </summary>
    public string DataDir => Path.GetFullPath(_configuration["DataDir"] ?? "Data");

    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope? scope = null, bool forceReload = false)
    {
        return new GlobalAppSettingsSnapshot(Load(scope ?? SettingsScope.Global), DataDir);
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope? scope, bool forceReload)
    {
        return GetSnapshot(SettingsScope.Global, forceReload);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync()
    {
        return GetUpdaterAsync(SettingsScope.Global);
    }

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope, CancellationToken cancellationToken = default)
    {
        // Updates are serialized: the lock is held until the updater is disposed.
        await UpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(Load(scope), FileOf(scope), () => UpdateLock.Release());
    }

    /// <summary>The updater of one scope, given as a list.</summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(scopes.Single(), cancellationToken);

    /// <summary>
    /// The file name joins the scope's type and id: the global scope gives settings/Global.json,
    /// and user 7 gives settings/User7.json.
    /// </summary>
    private string FileOf(SettingsScope scope) => Path.Combine(DataDir, "settings", scope.Type + scope.Id + ".json");

    private JObject Load(SettingsScope scope)
    {
        var file = FileOf(scope);
        // An existing file is used as it stands; configuration defaults are not merged into it.
        if (File.Exists(file))
            return JObject.Parse(File.ReadAllText(file));

        // Scopes compare by value because SettingsScope is a record. Only the global scope falls
        // back to defaults, and a section that does not convert to an object gives an empty one.
        return scope == SettingsScope.Global ? Defaults(_configuration.GetSection("GlobalSettings")) as JObject ?? new JObject() : new JObject();
    }

    /// <summary>
    /// Converts a configuration section into JSON: a leaf becomes a string, children whose keys are
    /// all integers become an array, and anything else becomes an object. For example, Tags:0 = a
    /// and Tags:1 = b give a Tags array of "a" and "b". Every leaf stays a string, including
    /// "true".
    /// </summary>
    private static JToken? Defaults(IConfigurationSection section)
    {
        var children = section.GetChildren().ToArray();
        if (children.Length == 0)
            return section.Value is null ? null : JValue.CreateString(section.Value);
        if (children.All(c => int.TryParse(c.Key, out _)))
            return new JArray(children.Select(Defaults));
        return new JObject(children.Select(c => new JProperty(c.Key, Defaults(c))));
    }
}

public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

public interface IGlobalAppSettingsSnapshot
{
    T? Get<T>(string rootKey);

    string DataDir();

    string AuthenticationType();
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T? Get<T>(string rootKey);

    void Set(string rootKey, object? value);

    void Delete(string rootKey);

    IEnumerable<string> GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken = default);
}

internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly JObject _data;
    private readonly string _dataDir;

    public GlobalAppSettingsSnapshot(JObject data, string dataDir)
    {
        _data = data;
        _dataDir = dataDir;
    }

    public T? Get<T>(string rootKey) => Read<T>(_data, rootKey);

    /// <summary>
    /// A missing key and a JSON null both read as default(T), so Set with null reads back the same
    /// as Delete.
    /// </summary>
    internal static T? Read<T>(JObject data, string rootKey) => data[rootKey] is { Type: not JTokenType.Null } token ? token.ToObject<T>() : default;

    public string DataDir() => _dataDir;

    /// <summary>
    /// When no AuthenticationType is stored, the built-in ManicTime type is used.
    /// </summary>
    public string AuthenticationType() => Get<string>("AuthenticationType") ?? Oblatix.CodeGeneration.AuthenticationType.ManicTime;
}

internal class GlobalAppSettingsUpdater : IGlobalAppSettingsUpdater
{
    private readonly JObject _data;
    private readonly string _file;
    private Action? _release;

    public GlobalAppSettingsUpdater(JObject data, string file, Action release)
    {
        _data = data;
        _file = file;
        _release = release;
    }

    public T? Get<T>(string rootKey) => GlobalAppSettingsSnapshot.Read<T>(_data, rootKey);

    /// <summary>
    /// Replaces the whole value under the key; nothing reaches disk before CommitAsync.
    /// </summary>
    public void Set(string rootKey, object? value) => _data[rootKey] = value is null ? JValue.CreateNull() : JToken.FromObject(value);

    public void Delete(string rootKey) => _data.Remove(rootKey);

    public IEnumerable<string> GetAllRootKeys() => _data.Properties().Select(p => p.Name).ToArray();

    /// <summary>
    /// Writes the whole object, indented, and creates the settings folder if needed. It does not
    /// release the lock, so it can be called more than once before Dispose.
    /// </summary>
    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        await File.WriteAllTextAsync(_file, _data.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Exchange clears the action, so a second Dispose cannot release the semaphore twice.
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
