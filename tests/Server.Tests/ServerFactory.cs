/*
 * Starts the program in process for tests, each instance on its own data directory unless one is
 * passed in; passing one lets a test restart a server on the same files. Extra host settings are
 * applied after DataDir. SignInAsync posts the login, so the returned client carries the session
 * cookie on every later call.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server;

namespace Server.Tests;

/// <summary>
/// The real program in-process, on a data directory of its own.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; }

    private readonly Dictionary<string, string?> _settings;

    public ServerFactory(string? dataDir = null, Dictionary<string, string?>? settings = null)
    {
        // A fresh GUID folder under the temp path keeps instances from sharing files.
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "server-tests", Guid.NewGuid().ToString("N"));
        _settings = settings ?? new();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        // Applied after DataDir, so an entry named DataDir here would replace the generated
        // directory.
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
    }

    /// <summary>
    /// Cookie handling is on, so the session cookie from a login is sent with later requests from
    /// this client.
    /// </summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });

    public async Task<HttpClient> SignInAsync(string username = "admin", string password = "admin")
    {
        var client = Client();
        // A failed login throws here instead of handing back a client without a session.
        var response = await client.PostAsJsonAsync("ui-api/login", new { username, password });
        response.EnsureSuccessStatusCode();
        return client;
    }
}
