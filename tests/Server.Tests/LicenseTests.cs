/*
 * Drives the license endpoints of the in-process program through signed-in HTTP clients and checks
 * both the JSON they answer and what lands in the global settings file under the data directory.
 * Each test starts its own ServerFactory, so stored settings are never shared between tests. A
 * saved key is expected to be stored but never accepted: the license read answers null and the
 * user limit falls back to LicenseResult.TrialSeats. The last test exercises LicenseInfo parsing
 * and formatting without a server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared;

namespace Server.Tests;

public class LicenseTests
{
    /// <summary>
    /// Any status other than 200 fails the test before parsing, so every caller can read the body
    /// as JSON. A JSON null body comes back as an element of kind Null, not as a C# null.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task NothingSavedAnswersEmptyAndTrialAnswersOnlyItsSeats()
    {
        using var server = new ServerFactory();
        var client = await server.SignInAsync();
        // Before anything is posted, no license is stored and the read answers a JSON null.
        Assert.Equal(JsonValueKind.Null, (await GetJsonAsync(client, "ui-api/license")).ValueKind);

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

        var license = await GetJsonAsync(client, "ui-api/license");
        Assert.Equal("trial", license.GetProperty("licenseType").GetString());
        Assert.Equal(LicenseResult.TrialSeats, license.GetProperty("quantity").GetInt32());
        // A trial carries no name, key, upgrade date or key hash. Each property must exist and be
        // null, since GetProperty throws when a property is missing.
        foreach (var name in new[] { "licenseName", "licenseKey", "freeUpgradeExpirationDate", "licenseKeyHash" })
            Assert.Equal(JsonValueKind.Null, license.GetProperty(name).ValueKind);
    }

    [Fact]
    public async Task SavedLicenseIsStoredButRefusedAndSeatsStayTrial()
    {
        // The configured limit of 100 users must be pulled back to the trial seat count once the
        // refused key is saved.
        using var server = new ServerFactory(settings: new() { ["NumberOfUsersLimit"] = "100" });
        var client = await server.SignInAsync();

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Acme Ltd", licenseKey = "any text" })).EnsureSuccessStatusCode();

        // The name and key are stored joined by a backslash under Licensing.License, even though
        // the license read afterwards answers null.
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDir, "settings", "Global.json")));
        Assert.Equal(@"Acme Ltd\any text", stored.RootElement.GetProperty("Licensing").GetProperty("License").GetString());
        Assert.Equal(JsonValueKind.Null, (await GetJsonAsync(client, "ui-api/license")).ValueKind);
        Assert.Equal(LicenseResult.TrialSeats, ServerContext.AppSettings.NumberOfUsersLimit);
    }

    [Fact]
    public async Task CheckRefusesEveryKey()
    {
        using var server = new ServerFactory();
        var client = await server.SignInAsync();

        // Covers a short key, an empty key, no key parameter at all and a longer key. Each must
        // come back with the Invalid message and a null quantity.
        foreach (var query in new[] { "licenseName=Acme&licenseKey=ABCD-EFGH", "licenseName=Acme&licenseKey=", "licenseName=Acme", "licenseName=Acme&licenseKey=ABCDEF0123456789ABCDEF" })
        {
            var result = await GetJsonAsync(client, "ui-api/license/check?" + query);
            Assert.Equal("Invalid", result.GetProperty("errorMessage").GetString());
            Assert.Equal(JsonValueKind.Null, result.GetProperty("quantity").ValueKind);
        }
    }

    [Fact]
    public async Task UserOutsideAdministratorsGetsNothingAndMayNotSave()
    {
        using var server = new ServerFactory();
        var client = await server.SignInAsync();
        using (var scope = server.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<DbDataContext>();
            // Removing every role membership takes the signed-in admin out of the administrators,
            // while the session cookie from SignInAsync stays in use.
            context.ServerRoleMember.RemoveRange(context.ServerRoleMember);
            context.SaveChanges();
        }

        Assert.Equal(JsonValueKind.Null, (await GetJsonAsync(client, "ui-api/license")).ValueKind);
        var check = await GetJsonAsync(client, "ui-api/license/check?licenseName=Acme&licenseKey=ABCD");
        // For such a user the check still answers 200, with an object whose every property is
        // null.
        Assert.All(check.EnumerateObject(), p => Assert.Equal(JsonValueKind.Null, p.Value.ValueKind));
        var post = await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" });
        Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
        // The forbidden save must leave no global settings file behind.
        Assert.False(File.Exists(Path.Combine(server.DataDir, "settings", "Global.json")));
    }

    [Fact]
    public void LicenseInfoParsesWhatItFormats()
    {
        // Null and blank text parse to null, while the current OS user marker parses to
        // LicenseInfo.Empty, which formats as All users.
        Assert.Null(LicenseInfo.Parse(null));
        Assert.Null(LicenseInfo.Parse(" "));
        Assert.Equal(LicenseInfo.Empty, LicenseInfo.Parse("[CURRENT_OS_USER]"));
        Assert.Equal("All users", LicenseInfo.Empty.Format());

        // Parts are trimmed and anything after the second backslash is dropped, so this equals
        // Create with the first two parts, and formatting then parsing gives the same value back.
        var info = LicenseInfo.Parse(@" Sales \ jdoe \ignored");
        Assert.Equal(LicenseInfo.Create("Sales", "jdoe"), info);
        Assert.Equal(@"Sales\jdoe", info!.Format());
        Assert.Equal(info, LicenseInfo.Parse(info.Format()));

        // Formatting gives an empty string when the second part is blank, and also when the kind
        // is Trial.
        Assert.Equal("", LicenseInfo.Create("Sales", " ").Format());
        Assert.Equal("", new LicenseInfo(LicenseKind.Trial, "a", "b").Format());
    }
}
