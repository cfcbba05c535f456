/*
 * Checks the admin settings pages for screenshots, deployment setup and the client user check,
 * each test on a fresh server whose authentication type and extra settings are passed in as
 * GlobalSettings host keys. Helpers seed users through the program's own user database and
 * password hasher. Answers are read either as Newtonsoft JSON or as a ClientValidStatus number.
 * The tests cover what gets stored, what is left unchanged under OpenID Connect, and that users
 * outside the administrators are forbidden.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SettingsPagesTests
{
    /// <summary>
    /// Each pair gets the GlobalSettings: prefix, so ("ScreenshotsSettings:Dir", value) becomes
    /// GlobalSettings:ScreenshotsSettings:Dir. AuthenticationType is set last and so wins over a
    /// pair of the same name.
    /// </summary>
    private static ServerFactory Server(string authenticationType = AuthenticationType.ManicTime, params (string, string)[] settings)
    {
        var all = settings.ToDictionary(s => "GlobalSettings:" + s.Item1, s => (string?)s.Item2);
        all["GlobalSettings:AuthenticationType"] = authenticationType;
        return new ServerFactory(settings: all);
    }

    private static async Task<JObject> ScreenshotsAsync(HttpClient client) =>
        JObject.Parse(await client.GetStringAsync("ui-api/screenshotsSettings"));

    /// <summary>
    /// A separate scope is created so the scoped services are disposed after the save. The password
    /// is always secret, and a non-null lockSecret gives the user the check-user test later expects
    /// to see as Locked.
    /// </summary>
    private static async Task AddUserAsync(ServerFactory server, string name, string? lockSecret = null)
    {
        using var scope = server.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IUserDatabase>().SaveAsync(new ServerUser
        {
            UserKey = name,
            Username = name,
            Password = scope.ServiceProvider.GetRequiredService<PasswordHasher>().HashPassword("secret"),
            LockSecret = lockSecret,
        }, CancellationToken.None);
    }

    /// <summary>
    /// Sends the name as form fields and parses the plain-text body as an integer, cast to
    /// ClientValidStatus. The password sent is a fixed dummy value.
    /// </summary>
    private static async Task<ClientValidStatus> CheckUserAsync(HttpClient client, string name) =>
        (ClientValidStatus)int.Parse(await (await client.PostAsync("ui-api/setup/checkUser",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["clientUsername"] = name, ["clientPassword"] = "x" }))).Content.ReadAsStringAsync());

    [Fact]
    public async Task ScreenshotsSettingsAreSavedAndRead()
    {
        using var server = Server();
        var client = await server.SignInAsync();
        // With nothing saved, screenshots start disabled.
        Assert.False((bool)(await ScreenshotsAsync(client))["enabled"]!);

        // Settings go as query parameters on a POST with no body. The read answers them as
        // enabled, dir and keepDays.
        await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/srv/shots&isPathDefault=false&daysLimitValue=30", null);
        var saved = await ScreenshotsAsync(client);
        Assert.Equal((true, "/srv/shots", 30), ((bool)saved["enabled"]!, (string?)saved["dir"], (int?)saved["keepDays"]));

        // Turning screenshots off keeps folder and days.
        await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null);
        var off = await ScreenshotsAsync(client);
        Assert.Equal((false, "/srv/shots", 30), ((bool)off["enabled"]!, (string?)off["dir"], (int?)off["keepDays"]));

        // The default folder is stored as no folder.
        await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/srv/other&isPathDefault=true&daysLimitValue=7", null);
        var defaultPath = await ScreenshotsAsync(client);
        // With isPathDefault true, the posted path is not kept and dir reads null, while enabled
        // and the days still change.
        Assert.Equal((true, null, 7), ((bool)defaultPath["enabled"]!, (string?)defaultPath["dir"], (int?)defaultPath["keepDays"]));
    }

    [Fact]
    public async Task UnderOpenIdConnectScreenshotsShowOnlyEnabledAndAreNotChanged()
    {
        // Screenshot settings come from configuration here. The POST that tries to turn them off
        // must change nothing and write no settings file, and the read shows only enabled.
        using var server = Server(AuthenticationType.OpenIdConnect,
            ("ScreenshotsSettings:Enabled", "true"), ("ScreenshotsSettings:Dir", "/srv/shots"), ("ScreenshotsSettings:KeepDays", "5"));
        var client = await server.SignInAsync();

        await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null);

        var settings = await ScreenshotsAsync(client);
        Assert.Equal((true, null, null), ((bool)settings["enabled"]!, (string?)settings["dir"], (int?)settings["keepDays"]));
        Assert.False(File.Exists(Path.Combine(server.DataDir, "settings", "Global.json")));
    }

    [Fact]
    public async Task SetupGetAnswersStoredDeploymentFileOrBadRequest()
    {
        using var server = Server();
        var client = await server.SignInAsync();

        // With no deployment content stored, the GET answers 400 with a message that mentions
        // deploymentFile.
        var missing = await client.GetAsync("ui-api/setup");
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("deploymentFile", await missing.Content.ReadAsStringAsync());

        // The content is written straight through the global settings updater. CommitAsync stores
        // it before the updater is disposed, so the following GET can read it.
        using (var updater = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("DeploymentContent", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://team.example", Password = "pw" } });
            await updater.CommitAsync();
        }

        var stored = JObject.Parse(await client.GetStringAsync("ui-api/setup"));
        Assert.Equal("https://team.example", (string?)stored["server"]!["url"]);
        Assert.Equal("pw", (string?)stored["server"]!["password"]);
    }

    [Fact]
    public async Task SetupPostAnswersTrackerSettingsAttachment()
    {
        using var server = Server();
        var client = await server.SignInAsync();

        var response = await client.PostAsync("ui-api/setup", null);

        // The tracker settings come back as a download, named in Content-Disposition.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        var body = await response.Content.ReadAsStringAsync();
        // Only the server URL and _override are expected. Comparing through JObject.ToString
        // ignores formatting, and the DoesNotContain check shows that empty members are left out
        // instead of being written as null.
        Assert.Equal(new JObject { ["server"] = new JObject { ["url"] = "http://localhost" }, ["_override"] = "forbid" }.ToString(), JObject.Parse(body).ToString());
        Assert.DoesNotContain("null", body);
    }

    [Fact]
    public async Task CheckUserUnderBuiltInAuthenticationTellsUnknownLockedAndValid()
    {
        using var server = Server();
        await AddUserAsync(server, "locked", lockSecret: "x");
        var client = await server.SignInAsync();

        // An empty name and an unknown name are both Invalid. Admin is found even with a capital
        // letter, so the lookup ignores case.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, ""));
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, "nobody"));
        Assert.Equal(ClientValidStatus.Valid, await CheckUserAsync(client, "Admin"));
        Assert.Equal(ClientValidStatus.Locked, await CheckUserAsync(client, "locked"));
    }

    [Fact]
    public async Task CheckUserUnderWindowsAuthenticationNeedsDomainAndDirectory()
    {
        using var server = Server(AuthenticationType.Windows);
        var client = await server.SignInAsync();

        // Under Windows authentication, a name without a domain prefix is Invalid.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, "user"));
        // The directory can't be reached here; the failure is caught.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, @"DOMAIN\user"));
    }

    [Fact]
    public async Task UserOutsideAdministratorsIsForbidden()
    {
        // The member has no administrator role, so every settings and setup endpoint answers 403,
        // whether it reads or writes.
        using var server = Server();
        await AddUserAsync(server, "member");
        var client = await server.SignInAsync("member", "secret");

        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/setup", null)).StatusCode);
        // Here the username goes in the query rather than the form, and the call is still refused
        // with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/setup/checkUser?clientUsername=admin", null)).StatusCode);
    }
}
