/*
 * Exercises the user service end to end, resolving it from a scope of the server factory's
 * container and checking results two ways: in the returned objects, and by re-reading rows in a
 * separate scope. Sign-in is checked over HTTP against the ui-api login endpoint, so a change to
 * the stored password, lock secret or token shows up as an OK or Unauthorized status. The helpers
 * Source, CreateAsync and UnlockAsync build incoming users with lock secret "lock" and password
 * "pw1", and several tests depend on those two values matching.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.User;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.HttpContracts.ServerResults;
using Oblatix.ManicTime.Shared.Server.DataServices;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>The user service through the program's own container, each test on a fresh data directory.</summary>
public class UserServiceTests : IDisposable
{
    /// <summary>
    /// Short alias so every call reads as None; no test cancels.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own factory and scope.
    /// </summary>
    private readonly ServerFactory _server = new();
    private readonly IServiceScope _scope;
    /// <summary>
    /// Holds the concrete type; the cast in the constructor throws InvalidCastException if the
    /// container registers another implementation of IUserService.
    /// </summary>
    private readonly UserService _users;

    public UserServiceTests()
    {
        _scope = _server.Services.CreateScope();
        _users = (UserService)_scope.ServiceProvider.GetRequiredService<IUserService>();
    }

    public void Dispose()
    {
        // The scope goes first, before the server whose container created it.
        _scope.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// The name fills both of the first two constructor arguments. lockSecret defaults to "lock" so
    /// created users start locked; pass null to hit the no-lock-secret rejection.
    /// </summary>
    private static ManicTimeUser Source(string name, string? lockSecret = "lock", string? password = null, string? token = null,
        string? cookie = null, string? resetSecret = null) => new(name, name, password, token, cookie, lockSecret, resetSecret);

    private Task<ServerUser> CreateAsync(string name) => _users.CreateUserAsync(Source(name), None);

    /// <summary>
    /// The lock secret comes from Source's default "lock", so it matches what CreateAsync stored;
    /// the token is "t" and the cookie "c".
    /// </summary>
    private Task<ServerUser> UnlockAsync(string name, string password = "pw1") =>
        _users.UnlockUserAsync(Source(name, password: password, token: "t", cookie: "c"), None);

    /// <summary>The user as stored, read in a scope of its own.</summary>
    private ServerUser? Stored(int id)
    {
        // A new scope gives a new context, so Find reads from the database instead of returning an
        // entity already tracked by _scope's context.
        using var scope = _server.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<DbDataContext>().ServerUser.Find(id);
    }

    /// <summary>
    /// Single throws unless exactly one user is named "admin" in the fresh server.
    /// </summary>
    private ServerUser Admin() => _scope.ServiceProvider.GetRequiredService<DbDataContext>().ServerUser.Single(u => u.Username == "admin");

    private async Task<HttpStatusCode> SignInAsync(string username, string password) =>
        (await _server.Client().PostAsJsonAsync("ui-api/login", new { username, password })).StatusCode;

    [Fact]
    public async Task CreateStoresLockedUsersAndArchivesPastTheSeatLimit()
    {
        var ann = await CreateAsync("ann@example.com");
        var stored = Stored(ann.Id)!;
        // A created user has type ManicTime, is keyed by its name and is not archived.
        Assert.Equal(("ManicTime", "ann@example.com", false), (stored.UserType, stored.UserKey, stored.Archived));
        // The lock secret is stored protected; unprotecting it gives back "lock".
        Assert.Equal("lock", SecretProtector.Unprotect(stored.LockSecret!));

        // The administrator and four created users fill the trial's five seats.
        for (var i = 2; i <= 4; i++)
            Assert.False((await CreateAsync($"u{i}@example.com")).Archived);
        // The sixth user is still created, but it is stored archived.
        Assert.True(Stored((await CreateAsync("late@example.com")).Id)!.Archived);

        // A user with no lock secret is rejected, and so is a bare name like "bob".
        await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(Source("nolock@example.com", lockSecret: null), None));
        await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync("bob"));
    }

    [Fact]
    public async Task UnlockSetsPasswordTokenAndCookieSecretSoTheUserSignsIn()
    {
        var ann = await CreateAsync("ann@example.com");
        // A locked user cannot sign in, even with the password it will later get.
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("ann@example.com", "pw1"));
        // The lock secret here is "wrong", not the stored "lock", so the call returns null instead
        // of throwing.
        Assert.Null(await _users.UnlockUserAsync(Source("ann@example.com", "wrong", "pw1", "t", "c"), None));

        var unlocked = await UnlockAsync("ann@example.com");
        var stored = Stored(ann.Id)!;
        Assert.Null(stored.LockSecret);
        // Unlock clears the lock secret and stores the token and cookie as MD5 hashes.
        Assert.Equal((SecretProtector.GetMD5Hash("t"), SecretProtector.GetMD5Hash("c")), (stored.Token, stored.CookieSecret));
        Assert.Equal(unlocked.Password, stored.Password);
        Assert.Equal(HttpStatusCode.OK, await SignInAsync("ann@example.com", "pw1"));
    }

    [Fact]
    public async Task LockLocksAnotherUserButNotTheSignedInOne()
    {
        var ann = await CreateAsync("ann@example.com");
        await UnlockAsync("ann@example.com");
        var admin = Admin();
        // Opens a user context for the admin, so the service treats the admin as the caller; the
        // using keeps it open until the method ends.
        using var signedIn = _scope.ServiceProvider.GetRequiredService<IUserContextScopeFactory>()
            .Create(new UserContext(admin, AuthorizationToken.NotSet, SettingsScopes.User(admin.Id)));

        // Only UserId identifies the target; every other field is null.
        var locked = await _users.LockUserAsync(new ManicTimeUser("ann@example.com", null, null, null, null, null, null) { UserId = ann.Id }, None);
        Assert.NotNull(locked.LockSecret);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("ann@example.com", "pw1"));
        var client = await _server.SignInAsync();
        // checkUser returns the status as a number in the body text, which is parsed and cast to
        // ClientValidStatus.
        var status = int.Parse(await (await client.PostAsync("ui-api/setup/checkUser?clientUsername=ann@example.com", null)).Content.ReadAsStringAsync());
        Assert.Equal(ClientValidStatus.Locked, (ClientValidStatus)status);

        var self = new ManicTimeUser("admin", null, null, null, null, null, null) { UserId = admin.Id };
        // An admin cannot lock itself: the call throws and the admin's lock secret stays null.
        await Assert.ThrowsAsync<BusinessException>(() => _users.LockUserAsync(self, None));
        Assert.Null(Stored(admin.Id)!.LockSecret);
    }

    [Fact]
    public async Task ResetPasswordNeedsTheProtectedResetSecretAndHardResetDoesNot()
    {
        var ann = await CreateAsync("ann@example.com");
        await UnlockAsync("ann@example.com");
        var db = _scope.ServiceProvider.GetRequiredService<DbDataContext>();
        // The reset secret is written unprotected through the test's own context. Callers send it
        // protected, so Protect("reset") matches while Protect("other") does not.
        db.ServerUser.Find(ann.Id)!.PasswordResetSecret = "reset";
        await db.SaveChangesAsync();
        ManicTimeUser Reset(string password, string? secret) => Source("ann@example.com", null, password,
            SecretProtector.Protect("t2"), SecretProtector.Protect("c2"), secret);

        // A wrong reset secret returns null and changes nothing; pw1 still works until the next
        // reset.
        Assert.Null(await _users.ResetPasswordAsync(Reset("pw2", SecretProtector.Protect("other")), None));
        Assert.NotNull(await _users.ResetPasswordAsync(Reset("pw2", SecretProtector.Protect("reset")), None));
        var stored = Stored(ann.Id)!;
        // After a reset the token and cookie are stored as the unprotected "t2" and "c2", not
        // hashed as unlock stores them, and the reset secret is cleared.
        Assert.Equal(("t2", "c2", null), (stored.Token, stored.CookieSecret, stored.PasswordResetSecret));
        Assert.Equal(HttpStatusCode.OK, await SignInAsync("ann@example.com", "pw2"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("ann@example.com", "pw1"));

        // The hard reset takes a null secret and still succeeds, which gives pw3.
        Assert.NotNull(await _users.ResetPasswordHardAsync(Reset("pw3", null), None));
        Assert.Equal(HttpStatusCode.OK, await SignInAsync("ann@example.com", "pw3"));
        // An unknown user returns null instead of throwing.
        Assert.Null(await _users.ResetPasswordHardAsync(Source("nobody@example.com", null, "x", "t", "c"), None));

        // A normal reset with a null secret throws, and a hard reset with an empty password
        // throws.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordAsync(Reset("pw4", null), None));
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordHardAsync(Source("ann@example.com", null, "", "t", "c"), None));
    }

    [Fact]
    public async Task ForgetPasswordFindsExactlyOneUser()
    {
        var ann = await CreateAsync("ann@example.com");
        Assert.Equal(ann.Id, (await _users.ForgetPasswordAsync(Source("ann@example.com"), None)).Id);

        // No matching user shows up as an error code on the exception, not as null.
        var none = await Assert.ThrowsAsync<ManicTimeUserServiceException>(() => _users.ForgetPasswordAsync(Source("x@example.com"), None));
        Assert.Equal(ManicTimeUserServiceError.UserNotFound, none.Error);

        // A directory user whose e-mail is the same address.
        await _scope.ServiceProvider.GetRequiredService<IUserDatabase>().SaveAsync(
            new ServerUser { UserType = UserType.Windows, UserKey = "S-1-5-21-7", Username = "ann", Email = "ann@example.com" }, None);
        // The directory user's e-mail matches as well, so two users now match and the lookup
        // refuses to choose.
        var several = await Assert.ThrowsAsync<ManicTimeUserServiceException>(() => _users.ForgetPasswordAsync(Source("ann@example.com"), None));
        Assert.Equal(ManicTimeUserServiceError.MultipleMatchingUsers, several.Error);
    }

    [Fact]
    public async Task ChangeEmailSetMailErrorAndPrimaryTeamChangeWhatTheySay()
    {
        var ann = await CreateAsync("ann@example.com");
        var database = _scope.ServiceProvider.GetRequiredService<IUserDatabase>();
        var windows = await database.SaveAsync(new ServerUser { UserType = UserType.Windows, UserKey = "S-1-5-21-9", Username = "win" }, None);
        var other = await database.SaveAsync(new ServerUser { UserType = "OpenIdConnect", UserKey = "oid", Username = "oid" }, None);

        await _users.ChangeUserEmailAsync(ann.Id, "anna@example.com", None);
        await _users.ChangeUserEmailAsync(windows.Id, "win@example.com", None);
        var stored = Stored(ann.Id)!;
        // For a ManicTime user the username, the key and the e-mail all follow the new address.
        Assert.Equal(("anna@example.com", "anna@example.com", "anna@example.com"), (stored.Username, stored.UserKey, stored.Email));
        // For a Windows user only the e-mail changes; the name and the directory key stay as they
        // were.
        Assert.Equal(("win", "S-1-5-21-9", "win@example.com"), (Stored(windows.Id)!.Username, Stored(windows.Id)!.UserKey, Stored(windows.Id)!.Email));
        await Assert.ThrowsAsync<NotFoundException>(() => _users.ChangeUserEmailAsync(999, "x@example.com", None));
        // An unknown id and a user of another type throw different exceptions.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.ChangeUserEmailAsync(other.Id, "x@example.com", None));

        await _users.SetMailErrorAsync(ann.Id, "mailbox full", None);
        Assert.Equal("mailbox full", Stored(ann.Id)!.MailError);
        Assert.NotNull(Stored(ann.Id)!.MailErrorDate);
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(999, "x", None));
        // A mail error is refused for a Windows user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(windows.Id, "x", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(Admin().Id, "x", None)); // not locked

        // Team 7 is never created in this test, yet the call succeeds, returns the updated user
        // and stores the id.
        Assert.Equal(7, (await _users.SetPrimaryTeamAsync(ann.Id, 7, None)).PrimaryTeamId);
        Assert.Equal(7, Stored(ann.Id)!.PrimaryTeamId);
        // Passing null clears the primary team.
        await _users.SetPrimaryTeamAsync(ann.Id, null, None);
        Assert.Null(Stored(ann.Id)!.PrimaryTeamId);
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetPrimaryTeamAsync(999, 1, None));
    }

    [Fact]
    public async Task GetOrCreateUsersCreatesOnceSkipsFailuresAndFindsUsersOfThisServer()
    {
        var admin = Admin();
        // This server's id together with UserId marks a user that already lives here, so it is
        // found, not created.
        var thisServer = new ManicTimeUser("admin", null, null, null, null, null, null) { ServerId = AppDataService.ServerId.ToString(), UserId = admin.Id };
        var users = await _users.GetOrCreateUsersAsync([Source("carl@example.com"), Source("nolock@example.com", lockSecret: null), thisServer], None);

        // The user with no lock secret is left out of the result rather than returned as null, so
        // two names remain.
        Assert.Equal(["carl@example.com", "admin"], users.Select(u => u!.Username));
        var again = await _users.GetOrCreateUserAsync(Source("carl@example.com"), None);
        Assert.False(again.CreatedNewUser);
        Assert.Equal(users[0]!.Id, again.User.Id);
        // Only the admin and carl exist, so the second call for carl created no duplicate.
        Assert.Equal(2, (await _users.GetUsersAsync(None)).Count());
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResetsKeepsResetsWithinTheirLifetime()
    {
        var db = _scope.ServiceProvider.GetRequiredService<DbDataContext>();
        // One reset is two days old and one is an hour old.
        db.PasswordReset.AddRange(new PasswordReset { Created = DateTime.UtcNow.AddDays(-2) }, new PasswordReset { Created = DateTime.UtcNow.AddHours(-1) });
        await db.SaveChangesAsync();

        await _users.RemoveAllExpiredPasswordResetsAsync(None);

        using var scope = _server.Services.CreateScope();
        var left = Assert.Single(scope.ServiceProvider.GetRequiredService<DbDataContext>().PasswordReset.ToArray());
        // The survivor is the recent one; the test only checks that it is younger than a day.
        Assert.True(left.Created > DateTime.UtcNow.AddDays(-1));
    }

    [Fact]
    public async Task SeatLimitAndAllowedOperationsGiveOneAnswer()
    {
        var admin = Admin();
        var ann = await CreateAsync("ann@example.com");
        // The user returned by Archive serves as the archived user.
        var archived = ann.Archive();

        // Four ways of asking must agree: the list, the batch dictionary keyed by id, and each
        // per-operation check.
        async Task AssertConsistentAsync(ServerUser user, bool belowLimit)
        {
            Assert.Equal(belowLimit, await _users.IsUserCountBelowLicenseLimitAsync());
            var allowed = await _users.GetAllowedOperationsAsync(user, admin.Id);
            Assert.Equal(allowed, (await _users.GetAllowedOperationsAsync([user], admin.Id))[user.Id]);
            foreach (var operation in Enum.GetValues<ServerUserOperation>())
            {
                Assert.Equal(allowed.Contains(operation), await _users.CheckAllowedOperationsAsync(user, admin.Id, operation));
                Assert.Equal(allowed.Contains(operation), await _users.MayThisUserPerformServerUserOperationsAsync(admin.Id, user, operation, None));
            }
        }

        await AssertConsistentAsync(ann, true);
        // A locked user below the limit may have every one of these operations, in this order.
        Assert.Equal([ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword, ServerUserOperation.Unlock,
            ServerUserOperation.Deactivate, ServerUserOperation.Delete], await _users.GetAllowedOperationsAsync(ann, admin.Id));
        // The admin may not delete itself.
        Assert.DoesNotContain(ServerUserOperation.Delete, await _users.GetAllowedOperationsAsync(admin, admin.Id));
        await AssertConsistentAsync(archived, true);
        Assert.Contains(ServerUserOperation.Activate, await _users.GetAllowedOperationsAsync(archived, admin.Id));

        // The admin, ann and u2 to u4 make five users, which reaches the seat limit, so an
        // archived user can no longer be activated.
        for (var i = 2; i <= 4; i++)
            await CreateAsync($"u{i}@example.com");
        await AssertConsistentAsync(archived, false);
        Assert.DoesNotContain(ServerUserOperation.Activate, await _users.GetAllowedOperationsAsync(archived, admin.Id));
    }
}
