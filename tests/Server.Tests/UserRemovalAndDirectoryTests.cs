/*
 * Exercises user removal and the Windows directory jobs of UserService through the server's own
 * container, with directory accounts read from a JSON file whose path is given as a setting. Each
 * test gets a fresh server, scope and file from the constructor, and Dispose releases the scope
 * and server. ThreeUsersAsync seeds three users, each with one row per listed table plus a
 * screenshots folder, a user setting and an assignment. Rows counts these back per user, so
 * AssertRemoved can show the middle user lost exactly the named items while the others kept all of
 * theirs. Failure cases drop a table the job needs and check the user is still stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Users;

#pragma warning disable CA1416 // The directory jobs marked for Windows run here on the stand-in directory.

namespace Server.Tests;

// Run alone: the program hands its directory to WindowsUser through a static at start.
[CollectionDefinition(nameof(UserRemovalAndDirectoryTests), DisableParallelization = true)]
public class DirectoryCollection;

/// <summary>Removing users, and the directory jobs on the stand-in's file, through the program's own container.</summary>
[Collection(nameof(UserRemovalAndDirectoryTests))]
public class UserRemovalAndDirectoryTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly ServerFactory _server;
    private readonly IServiceScope _scope;
    private readonly UserService _users;
    private readonly DbAdminDataContext _db;
    /// <summary>
    /// A new file path per instance keeps tests from reading each other's accounts. Accounts writes
    /// it before each directory job.
    /// </summary>
    private readonly string _directoryFile = Path.Combine(Path.GetTempPath(), "server-tests", Guid.NewGuid() + ".json");

    public UserRemovalAndDirectoryTests()
    {
        // Points the directory at the file, makes CORP the only domain and switches to Windows
        // authentication.
        _server = new(settings: new()
            { ["ActiveDirectory:UsersFile"] = _directoryFile, ["ActiveDirectory:Domains:0"] = "CORP", ["GlobalSettings:AuthenticationType"] = "Windows" });
        _scope = _server.Services.CreateScope();
        // The cast throws if the container hands back another IUserService implementation.
        _users = (UserService)Get<IUserService>();
        // Resolved from the scope that lives for the whole test, so all seeding goes through one
        // context. Rows and Stored read through fresh scopes.
        _db = Get<DbAdminDataContext>();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Resolves from the given scope, or from the test's own scope when none is passed.
    /// </summary>
    private T Get<T>(IServiceScope? scope = null) where T : notnull => (scope ?? _scope).ServiceProvider.GetRequiredService<T>();

    /// <summary>Users a, b and c, each with a row in each table of Columns, a screenshots folder, a setting and an assignment.</summary>
    private async Task<ServerUser[]> ThreeUsersAsync()
    {
        // One user per character a, b and c. The first save gives them their ids, which every row
        // below is keyed on.
        var users = "abc".Select(n => new ServerUser { Username = "" + n, PasswordChangedDate = DateTime.UtcNow }).ToArray();
        _db.ServerUser.AddRange(users);
        await _db.SaveChangesAsync();
        // One team holds all three users as members.
        _db.Add(new Team { Members = users.Select(u => new TeamMember { UserId = u.Id }).ToList() });
        foreach (var id in users.Select(u => u.Id))
        {
            // Each user's timeline reuses the user id as its own id, and the user's group id is
            // 100 plus the user id. That way every seeded row can be found from the one number.
            _db.AddRange(new UserTimeline { Id = id, UserId = id }, new TimelineTag { TimelineId = id }, new UserTimelinePermission { UserId = id, TimelineId = id },
                new LeaveRequest { UserId = id, AbsenceRequestFromUserId = id, AbsenceRequestToUserId = id, AbsenceRequestMergeUserId = id },
                new UserLeave { UserId = id }, new ServerRoleMember { UserId = id }, new Notification { UserId = id }, new CustomWorkTimeSetting { UserId = id },
                new StateSnapshot { UserId = id }, new BillableProjectsUserWidget { CurrentUserId = id },
                new UserGroup { Id = 100 + id, UserId = id }, new TeamLeave { ReportUserGroupId = 100 + id }, new UserGroupProject { ReportUserGroupId = 100 + id });
            // The folder and a Dashboard setting of 1 give Rows a 1 for Screenshots and Settings
            // before any removal.
            Directory.CreateDirectory(Path.Combine(_server.DataDir, "Screenshots", "" + id));
            using var userSettings = await Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScopes.User(id));
            userSettings.Set("Dashboard", 1);
            await userSettings.CommitAsync();
        }
        await _db.SaveChangesAsync();
        using var settings = await Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScope.Global);
        // One assignment per user, with a User dimension holding the id as text.
        settings.Set(AssignmentUpdater.RootKey, users.Select(u => new Assignment([new("User", "" + u.Id)])));
        await settings.CommitAsync();
        return users;
    }

    /// <summary>
    /// Each entry is Table.Column and becomes a count of rows whose column equals the user id. The
    /// last two subtract 100 so the group rows match the bare id; for example, ReportUserGroupId
    /// 102 for user 2 gives 102 - 100 = 2.
    /// </summary>
    private static readonly string[] Columns = ["ServerUser.Id", "UserTimeline.UserId", "TimelineTag.TimelineId", "UserTimelinePermission.UserId",
        "LeaveRequest.AbsenceRequestFromUserId", "UserLeave.UserId", "ServerRoleMember.UserId", "Notification.UserId", "CustomWorkTimeSetting.UserId",
        "StateSnapshot.UserId", "BillableProjectsUserWidget.CurrentUserId", "TeamMember.UserId",
        "TeamLeave.ReportUserGroupId - 100", "UserGroupProject.ReportUserGroupId - 100"]; // the user's group has id 100 + user id

    private Dictionary<string, int> Rows(int id)
    {
        using var scope = _server.Services.CreateScope();
        var (db, settings, key) = (Get<DbDataContext>(scope), Get<GlobalAppSettings>(scope), "" + id);
        // Keys are the table names before the dot. ToDictionary throws on a repeated key, so each
        // table may appear only once in Columns.
        var rows = Columns.ToDictionary(c => c.Split('.')[0], c =>
        {
            // For example, TeamLeave.ReportUserGroupId - 100 becomes SELECT COUNT(*) AS Value FROM
            // TeamLeave WHERE ReportUserGroupId - 100 = {0}. EF Core reads a scalar query's result
            // from a column named Value.
            var sql = "SELECT COUNT(*) AS Value FROM " + c.Replace(".", " WHERE ") + " = {0}"; // names from Columns, the id a parameter
            return db.Database.SqlQueryRaw<int>(sql, id).AsEnumerable().Single();
        });
        // A folder that exists counts as 1, so each entry for an untouched user reads 1.
        rows["Screenshots"] = Directory.Exists(Path.Combine(_server.DataDir, "Screenshots", key)) ? 1 : 0;
        // The Dashboard value of 1 set at seeding serves as the count.
        rows["Settings"] = settings.GetSnapshot(SettingsScopes.User(id)).Get<int>("Dashboard");
        // Counts the global assignments whose User dimension id equals this user's id as text.
        rows["Assignments"] = settings.GetSnapshot().Get<Assignment[]>(AssignmentUpdater.RootKey)!.Count(a => a.GetDimensionById("User")?.Id == key);
        return rows;
    }

    /// <summary>b has no rows left in these tables; a and c keep every row.</summary>
    private void AssertRemoved(ServerUser[] users, params string[] tables)
    {
        // users[1] is b. Only the named entries must be 0; the rest of b's map is not checked.
        var rows = Rows(users[1].Id);
        Assert.All(tables, t => Assert.Equal((t, 0), (t, rows[t])));
        // Every entry for a and c, not only the named ones, must still be 1.
        Assert.All(Rows(users[0].Id).Concat(Rows(users[2].Id)), r => Assert.Equal(1, r.Value));
    }

    /// <summary>A table the job reads midway is gone: the job fails and leaves the user in place.</summary>
    private async Task AssertFailureKeepsUserAsync(string dropTable, ServerUser user, Func<Task> job)
    {
        // Dropped through the admin context, so the job meets a missing table partway through.
        await _db.Database.ExecuteSqlRawAsync(dropTable);
        await Assert.ThrowsAnyAsync<Exception>(job);
        // Read through a fresh scope, so the check sees the stored row.
        Assert.NotNull(Stored(user.Id));
    }

    private ServerUser? Stored(int id)
    {
        using var scope = _server.Services.CreateScope();
        // Find returns null once the row is gone, which Details turns into the default tuple.
        return Get<DbDataContext>(scope).ServerUser.Find(id);
    }

    [Fact]
    public async Task DeleteRemovesOnlyThatUsersRows()
    {
        var users = await ThreeUsersAsync();
        // Deleting b clears its user, leave and timeline rows. The same call for c then fails once
        // UserLeave is dropped, and c stays stored.
        await _users.DeleteAsync(users[1].Id, None);
        AssertRemoved(users, "ServerUser", "LeaveRequest", "UserLeave", "UserTimeline", "TimelineTag");
        await AssertFailureKeepsUserAsync("DROP TABLE UserLeave", users[2], () => _users.DeleteAsync(users[2].Id, None));
    }

    [Fact]
    public async Task RemoveAllUserReferencesRemovesOnlyThatUsersData()
    {
        var users = await ThreeUsersAsync();
        // This also clears role memberships, notifications, team membership, work time settings,
        // the screenshots folder, user settings and assignments. Dropping CustomWorkTimeSetting
        // makes the same call fail for c.
        await _users.RemoveAllUserReferences(users[1], None);
        AssertRemoved(users, "ServerUser", "UserTimeline", "TimelineTag", "ServerRoleMember", "Notification", "UserLeave", "TeamMember",
            "CustomWorkTimeSetting", "Screenshots", "Settings", "Assignments");
        await AssertFailureKeepsUserAsync("DROP TABLE CustomWorkTimeSetting", users[2], () => _users.RemoveAllUserReferences(users[2], None));
    }

    [Fact]
    public async Task DeactivateRemovesOnlyThatUsersRowsAndMarksTheAccountInOneTransaction()
    {
        var users = await ThreeUsersAsync();
        // Deactivation removes b's rows from the listed tables but keeps the ServerUser row. It
        // marks that row with PasswordChangedDate set to DateTime.MinValue and writes one history
        // record holding the username b.
        await _users.DeactivateAsync(users[1], None);
        AssertRemoved(users, "LeaveRequest", "UserLeave", "UserTimeline", "UserTimelinePermission", "Notification", "StateSnapshot", "BillableProjectsUserWidget",
            "TeamLeave", "UserGroupProject");
        Assert.Equal(DateTime.MinValue, Stored(users[1].Id)!.PasswordChangedDate);
        Assert.Equal("b", Assert.Single(Get<DbDataContext>().NewHistoryRecord).NewData);

        // A failure midway writes nothing: no history record, no removal, no mark.
        await AssertFailureKeepsUserAsync("DROP TABLE UserTimelineRemoteData", users[2], () => _users.DeactivateAsync(users[2], None));
        // After the failed run, all of c's rows, its unchanged date and the single history record
        // from b show that the job wrote nothing.
        Assert.All(Rows(users[2].Id), r => Assert.Equal(1, r.Value));
        Assert.NotEqual(DateTime.MinValue, Stored(users[2].Id)!.PasswordChangedDate);
        using var scope = _server.Services.CreateScope();
        Assert.Equal(1, Get<DbDataContext>(scope).NewHistoryRecord.Count());
    }

    /// <summary>The stand-in directory's accounts: SID, username, full name, e-mail, supervisor.</summary>
    private void Accounts(params string?[][] accounts) => File.WriteAllText(_directoryFile,
        JsonConvert.SerializeObject(accounts.Select(a => a.Concat(new string?[3]).ToArray())
            .Select(a => new { Sid = a[0], Username = a[1], FullName = a[2], Email = a[3], Supervisor = a[4] })));

    /// <summary>A directory user that follows the directory in everything but the password.</summary>
    private Task<ServerUser> DirectoryUserAsync(string sid, string username, string? name = null, string? email = null) =>
        Get<IUserDatabase>().SaveAsync(new ServerUser { UserType = UserType.Windows, UserKey = sid, Username = username, DisplayName = name, Email = email,
            Password = "hash", HasUpdateFromActiveDirectoryModeForUsername = true, HasUpdateFromActiveDirectoryModeForFullName = true,
            HasUpdateFromActiveDirectoryModeForEmailAddress = true, HasUpdateFromActiveDirectoryModeForSupervisedByAccountName = true }, None);

    /// <summary>
    /// The stored username, display name, e-mail, supervisor and password, or the all-null default
    /// tuple when the user is gone.
    /// </summary>
    private (string, string?, string?, string?, string?) Details(ServerUser user) =>
        Stored(user.Id) is { } u ? (u.Username, u.DisplayName, u.Email, u.SupervisedBy, u.Password) : default;

    [Fact]
    public async Task UpdateUserDetailsWritesTheChangesSkipsMissingAccountsAndFreesATakenUsername()
    {
        // The file gives S-1 a new full name, e-mail and supervisor S-2, has no account for S-9,
        // and gives S-3 the username already held by the stored S-2 user.
        var ann = await DirectoryUserAsync("S-1", "ann", "Ann", "ann@old.example");
        var ghost = await DirectoryUserAsync("S-9", "ghost", "Ghost");
        var carl = await DirectoryUserAsync("S-3", "carl", "Carl");
        var bob = await DirectoryUserAsync("S-2", "bob", "Bob");
        Accounts(["S-1", "ann", "Ann Smith", "ann@new.example", "S-2"], ["S-2", "bob", "Bob"], ["S-3", "bob", "Carl"]);

        // The S-2 user is not passed in, yet it is renamed when S-3 takes its username.
        await _users.UpdateUserDetailsFromActiveDirectoryAsync([ghost, ann, carl], None);

        // The supervisor is stored as the supervisor account's username, and the password stays
        // the stored hash.
        Assert.Equal(("ann", "Ann Smith", "ann@new.example", "bob", "hash"), Details(ann));
        // A user with no account in the file keeps all of its stored details.
        Assert.Equal(("ghost", "Ghost", null, null, "hash"), Details(ghost));
        Assert.Equal("bob", Details(carl).Item1);
        // The previous holder of the username gets " - used to be " and its old name appended.
        Assert.Equal("bob - used to be bob", Details(bob).Item1);

        // A supervisor removed in the directory is cleared.
        Accounts(["S-1", "ann", "Ann Smith", "ann@new.example"]);
        // Re-read so the job starts from the values stored by the first run.
        await _users.UpdateUserDetailsFromActiveDirectoryAsync([Stored(ann.Id)!], None);
        Assert.Null(Details(ann).Item4);
    }

    [Fact]
    public async Task UpdateNamesTakesNameAndEmailFromTheDirectoryForDirectoryUsers()
    {
        var ann = await DirectoryUserAsync("S-1", "ann", "Ann", "ann@old.example");
        // A non-Windows user that shares the S-1 key.
        var builtIn = await Get<IUserDatabase>().SaveAsync(new ServerUser { UserKey = "S-1", Username = "ann@example.com", DisplayName = "Ann" }, None);
        Accounts(["S-1", "ann", "Ann Smith", "ann@new.example"]);

        // Only the Windows user takes its full name and e-mail from the directory. The other user
        // keeps its display name.
        await _users.UpdateNamesFromActiveDirectory([ann, builtIn], None);

        Assert.Equal(("ann", "Ann Smith", "ann@new.example", null, "hash"), Details(ann));
        Assert.Equal("Ann", Stored(builtIn.Id)!.DisplayName);
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsyncAddsTheFullNameThenANumber()
    {
        var users = new[] { await DirectoryUserAsync("S-5", "jdoe"), await DirectoryUserAsync("S-6", "jdoe"),
            await Get<IUserDatabase>().SaveAsync(new ServerUser { Username = "jdoe" }, None) };
        Accounts(["S-5", "jdoe", "J Doe"], ["S-6", "jdoe", "J Doe"]);

        await _users.RenameDuplicateUsernamesAsync(None);

        // The two directory users named jdoe get " - " plus their full name, the second also "
        // #2". The non-directory user keeps the plain name.
        Assert.Equal(["jdoe - J Doe", "jdoe - J Doe #2", "jdoe"], users.Select(u => Stored(u.Id)!.Username));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesKeepsTheDirectorysAccountAndRenamesTheOthersOld()
    {
        // These usernames differ only in case and still count as duplicates.
        var users = new[] { await DirectoryUserAsync("S-5", "jdoe"), await DirectoryUserAsync("S-6", "JDoe"), await DirectoryUserAsync("S-7", "jdoe") };
        Accounts(["S-6", "JDoe"]);

        // Only S-6 is in the directory, so it keeps JDoe. The other two get _old, then _old1.
        await _users.RenameDuplicateUsernames(None);

        Assert.Equal(["jdoe_old", "JDoe", "jdoe_old1"], users.Select(u => Stored(u.Id)!.Username));
    }
}
