/*
 * Posts to the generic ui-api/request endpoint, where the last path segment names the request
 * handler. The IP validation request answers without sign-in. The approval setting needs a
 * signed-in user with the right role and is read back through GlobalAppSettings.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UiRequestTests
{
    private const string Approval = "ui-api/request/SaveTeamContentEditorCanSkipApprovalRequest";

    [Fact]
    public async Task IpValidationAnswersAnyoneAndUnknownNameIsNotFound()
    {
        using var server = new ServerFactory();
        var client = server.Client();
        // A single IPv4 address, a CIDR range and an IPv6 address pass. An octet above 255, a
        // prefix longer than 32, plain text and an empty string fail.
        foreach (var (ip, valid) in new[]
                 {
                     ("192.168.1.20", true), ("10.0.0.0/8", true), ("::1", true),
                     ("300.1.1.1", false), ("10.0.0.0/40", false), ("abc", false), ("", false),
                 })
        {
            // The client never signed in, so this request needs no session.
            var response = await client.PostAsJsonAsync("ui-api/request/WorkplaceRuleIpValidationRequest", new { ipAddress = ip });
            Assert.Equal(valid, JObject.Parse(await response.Content.ReadAsStringAsync())["isValid"]!.Value<bool>());
        }

        // An unknown request name answers 404.
        var unknown = await client.PostAsJsonAsync("ui-api/request/NoSuchRequest", new { });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task ApprovalSettingIsStoredAndReadBack()
    {
        using var server = new ServerFactory();
        var client = await server.SignInAsync();
        var settings = server.Services.GetRequiredService<GlobalAppSettings>();
        foreach (var enabled in new[] { true, false })
        {
            // Posting true and then false shows that the stored value follows each post.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync(Approval, new { enabled })).StatusCode);
            // Read from a fresh snapshot under LeaveSettingsDocument.RootKey after each post.
            var stored = settings.GetSnapshot().Get<LeaveSettingsDocument>(LeaveSettingsDocument.RootKey);
            Assert.Equal(enabled, stored!.TeamContentEditorCanSkipApproval);
        }
    }

    [Fact]
    public async Task ApprovalSettingRefusesAnonymousAndUsersOutsideTheRole()
    {
        using var server = new ServerFactory();
        // Without a session the post answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client().PostAsJsonAsync(Approval, new { enabled = true })).StatusCode);

        using (var scope = server.Services.CreateScope())
        {
            // A user with no role membership can sign in, but is refused with 403, and the leave
            // settings document stays null.
            var user = new ServerUser
            {
                UserKey = "user", Username = "user",
                Password = scope.ServiceProvider.GetRequiredService<PasswordHasher>().HashPassword("pw"),
            };
            await scope.ServiceProvider.GetRequiredService<IUserDatabase>().SaveAsync(user, CancellationToken.None);
        }

        var client = await server.SignInAsync("user", "pw");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync(Approval, new { enabled = true })).StatusCode);
        Assert.Null(server.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<LeaveSettingsDocument>(LeaveSettingsDocument.RootKey));
    }
}
