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

namespace Server.Tests;

// Alone: the program hands its directory to WindowsUser through a static at start.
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
    private readonly string _directoryFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    public UserRemovalAndDirectoryTests()
    {
        _server = new ServerFactory(settings: new()
        {
            ["ActiveDirectory:UsersFile"] = _directoryFile, ["ActiveDirectory:Domains:0"] = "CORP", ["GlobalSettings:AuthenticationType"] = "Windows",
        });
        _scope = _server.Services.CreateScope();
        _users = (UserService)_scope.ServiceProvider.GetRequiredService<IUserService>();
        _db = _scope.ServiceProvider.GetRequiredService<DbAdminDataContext>();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _server.Dispose();
        File.Delete(_directoryFile);
    }

    private T Get<T>(IServiceScope? scope = null) where T : notnull => (scope ?? _scope).ServiceProvider.GetRequiredService<T>();

    /// <summary>Users a, b and c, each with one row in every table below, a screenshots folder, a setting and an assignment.</summary>
    private async Task<ServerUser[]> ThreeUsersAsync()
    {
        var users = "abc".Select(n => new ServerUser { Username = "" + n, PasswordChangedDate = DateTime.UtcNow }).ToArray();
        _db.ServerUser.AddRange(users);
        await _db.SaveChangesAsync();
        _db.UserTimeline.AddRange(users.Select(u => new UserTimeline { UserId = u.Id, TimelineKey = "t" + u.Id }));
        await _db.SaveChangesAsync();
        _db.Add(new Team { Members = users.Select(u => new TeamMember { UserId = u.Id }).ToList() });
        foreach (var u in users)
        {
            var (id, timeline) = (u.Id, _db.UserTimeline.Single(t => t.UserId == u.Id).Id);
            _db.AddRange(new LeaveRequest { UserId = id, AbsenceRequestFromUserId = id, AbsenceRequestToUserId = id, AbsenceRequestMergeUserId = id },
                new TagCombinationList { UserId = id }, new UserLeave { User = u }, new TimelineTag { TimelineId = timeline, Tag = "" + id },
                new UserTimelinePermission { UserId = id, TimelineId = timeline }, new ServerRoleMember { UserId = id, RoleName = "r" },
                new Notification { UserId = id }, new CustomWorkTimeSetting { UserId = id }, new CurrentWorkspaceSection { UserId = id },
                new StateSnapshot { UserId = id }, new BillableProjectsUserWidget { CurrentUserId = id }, new UserGroupMembership { MemberUserId = id });
            Directory.CreateDirectory(Path.Combine(_server.DataDir, "Screenshots", "" + id));
            using var userSettings = await Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScopes.User(id));
            userSettings.Set("Dashboard", 1);
            await userSettings.CommitAsync();
        }
        await _db.SaveChangesAsync();
        using var settings = await Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScope.Global);
        settings.Set(AssignmentUpdater.RootKey, users.Select(u => new Assignment([new("User", "" + u.Id)])));
        await settings.CommitAsync();
        return users;
    }

    /// <summary>How many rows (folders, settings, assignments) name the user, read in a scope of its own.</summary>
    private Dictionary<string, int> Rows(int id)
    {
        using var scope = _server.Services.CreateScope();
        var (db, settings, key) = (Get<DbAdminDataContext>(scope), Get<GlobalAppSettings>(scope), "" + id);
        return new()
        {
            ["ServerUser"] = db.ServerUser.Count(r => r.Id == id),
            ["LeaveRequest"] = db.LeaveRequest.Count(r => r.UserId == id || r.AbsenceRequestFromUserId == id || r.AbsenceRequestToUserId == id || r.AbsenceRequestMergeUserId == id),
            ["TagCombinationList"] = db.TagCombinationList.Count(r => r.UserId == id),
            ["UserLeave"] = db.UserLeave.Count(r => r.UserId == id),
            ["UserTimeline"] = db.UserTimeline.Count(r => r.UserId == id),
            ["TimelineTag"] = db.TimelineTag.Count(r => r.Tag == key),
            ["UserTimelinePermission"] = db.UserTimelinePermission.Count(r => r.UserId == id),
            ["ServerRoleMember"] = db.ServerRoleMember.Count(r => r.UserId == id),
            ["Notification"] = db.Notification.Count(r => r.UserId == id),
            ["TeamMember"] = db.Set<TeamMember>().Count(r => r.UserId == id),
            ["CustomWorkTimeSetting"] = db.CustomWorkTimeSetting.Count(r => r.UserId == id),
            ["CurrentWorkspaceSection"] = db.CurrentWorkspaceSection.Count(r => r.UserId == id),
            ["StateSnapshot"] = db.StateSnapshot.Count(r => r.UserId == id),
            ["BillableProjectsUserWidget"] = db.BillableProjectsUserWidget.Count(r => r.CurrentUserId == id),
            ["UserGroupMembership"] = db.UserGroupMembership.Count(r => r.MemberUserId == id),
            ["Screenshots"] = Directory.Exists(Path.Combine(_server.DataDir, "Screenshots", key)) ? 1 : 0,
            ["Settings"] = settings.GetSnapshot(SettingsScopes.User(id)).Get<int>("Dashboard"),
            ["Assignments"] = settings.GetSnapshot().Get<Assignment[]>(AssignmentUpdater.RootKey)!.Count(a => a.GetDimensionById("User")?.Id == key),
        };
    }

    /// <summary>The removed user's rows in these tables are gone; the others keep every row.</summary>
    private void AssertRemoved(ServerUser removed, ServerUser[] users, params string[] tables)
    {
        var rows = Rows(removed.Id);
        Assert.All(tables, t => Assert.Equal((t, 0), (t, rows[t])));
        foreach (var other in users.Where(u => u != removed))
            Assert.All(Rows(other.Id), r => Assert.Equal(1, r.Value));
    }

    /// <summary>A table that the job reads midway is gone: the job fails and the user is still there.</summary>
    private async Task AssertFailureKeepsUserAsync(string dropTable, ServerUser user, Func<Task> job)
    {
        await _db.Database.ExecuteSqlRawAsync(dropTable);
        await Assert.ThrowsAnyAsync<Exception>(job);
        Assert.NotNull(Stored(user.Id));
    }

    /// <summary>The user as stored, read in a scope of its own.</summary>
    private ServerUser? Stored(int id)
    {
        using var scope = _server.Services.CreateScope();
        return Get<DbDataContext>(scope).ServerUser.Find(id);
    }

    [Fact]
    public async Task DeleteRemovesOnlyThatUsersRows()
    {
        var users = await ThreeUsersAsync();
        await _users.DeleteAsync(users[1].Id, None);
        AssertRemoved(users[1], users, "ServerUser", "LeaveRequest", "TagCombinationList", "UserLeave", "UserTimeline", "TimelineTag");

        await AssertFailureKeepsUserAsync("DROP TABLE UserLeave", users[2], () => _users.DeleteAsync(users[2].Id, None));
    }

    [Fact]
    public async Task RemoveAllUserReferencesRemovesOnlyThatUsersRowsFoldersSettingsAndAssignments()
    {
        var users = await ThreeUsersAsync();
        await _users.RemoveAllUserReferences(users[1], None);
        AssertRemoved(users[1], users, "ServerUser", "UserTimeline", "TimelineTag", "ServerRoleMember", "LeaveRequest", "Notification", "UserLeave",
            "TeamMember", "CustomWorkTimeSetting", "Screenshots", "Settings", "Assignments");

        await AssertFailureKeepsUserAsync("DROP TABLE CustomWorkTimeSetting", users[2], () => _users.RemoveAllUserReferences(users[2], None));
    }

    [Fact]
    public async Task DeactivateRemovesOnlyThatUsersRowsInOneTransactionAndMarksTheAccount()
    {
        var users = await ThreeUsersAsync();
        await _users.DeactivateAsync(users[1], None);
        AssertRemoved(users[1], users, "LeaveRequest", "UserLeave", "UserTimeline", "UserTimelinePermission", "Notification",
            "CurrentWorkspaceSection", "StateSnapshot", "BillableProjectsUserWidget", "UserGroupMembership");
        Assert.Equal(DateTime.MinValue, Stored(users[1].Id)!.PasswordChangedDate);
        Assert.Equal("b", Assert.Single(Get<DbDataContext>().NewHistoryRecord).NewData);

        // A failure midway writes nothing: no history record, no removal, no mark.
        await AssertFailureKeepsUserAsync("DROP TABLE UserTimelineRemoteData", users[2], () => _users.DeactivateAsync(users[2], None));
        Assert.All(Rows(users[2].Id), r => Assert.Equal(1, r.Value));
        Assert.NotEqual(DateTime.MinValue, Stored(users[2].Id)!.PasswordChangedDate);
        using var scope = _server.Services.CreateScope();
        Assert.Single(Get<DbDataContext>(scope).NewHistoryRecord);
    }

    /// <summary>Writes the stand-in directory's accounts: (sid, username, full name, e-mail, supervisor).</summary>
    private void DirectoryHas(params (string Sid, string Username, string? FullName, string? Email, string? Supervisor)[] accounts) =>
        File.WriteAllText(_directoryFile, JsonConvert.SerializeObject(accounts.Select(a => new { a.Sid, a.Username, a.FullName, a.Email, a.Supervisor })));

    /// <summary>A directory user whose username, name, e-mail and supervisor follow the directory.</summary>
    private Task<ServerUser> DirectoryUserAsync(string sid, string username, string? name = null, string? email = null) =>
        Get<IUserDatabase>().SaveAsync(new ServerUser
        {
            UserType = UserType.Windows, UserKey = sid, Username = username, DisplayName = name, Email = email, Password = "hash",
            HasUpdateFromActiveDirectoryModeForUsername = true, HasUpdateFromActiveDirectoryModeForFullName = true,
            HasUpdateFromActiveDirectoryModeForEmailAddress = true, HasUpdateFromActiveDirectoryModeForSupervisedByAccountName = true,
        }, None);

    private (string, string?, string?, string?, string?) Details(ServerUser user) =>
        Stored(user.Id) is { } u ? (u.Username, u.DisplayName, u.Email, u.SupervisedBy, u.Password) : default;

    [Fact]
    public async Task UpdateUserDetailsWritesTheDirectorysChangesSkipsMissingAccountsAndFreesTakenUsernames()
    {
        var ann = await DirectoryUserAsync("S-1", "ann", "Ann", "ann@old.example");
        var ghost = await DirectoryUserAsync("S-9", "ghost", "Ghost");
        var carl = await DirectoryUserAsync("S-3", "carl", "Carl");
        var bob = await DirectoryUserAsync("S-2", "bob", "Bob");
        DirectoryHas(("S-1", "ann", "Ann Smith", "ann@new.example", "S-2"), ("S-2", "bob", "Bob", null, null), ("S-3", "bob", "Carl", null, null));

        await _users.UpdateUserDetailsFromActiveDirectoryAsync([ghost, ann, carl], None);

        Assert.Equal(("ann", "Ann Smith", "ann@new.example", "bob", "hash"), Details(ann));
        Assert.Equal(("ghost", "Ghost", null, null, "hash"), Details(ghost));
        Assert.Equal("bob", Details(carl).Item1);
        Assert.Equal("bob - used to be bob", Details(bob).Item1);
    }

    [Fact]
    public async Task UpdateNamesTakesNameAndEmailFromTheDirectoryForDirectoryUsers()
    {
        var ann = await DirectoryUserAsync("S-1", "ann", "Ann", "ann@old.example");
        var ghost = await DirectoryUserAsync("S-9", "ghost", "Ghost");
        var builtIn = await Get<IUserDatabase>().SaveAsync(new ServerUser { UserKey = "S-1", Username = "ann@example.com", DisplayName = "Ann" }, None);
        DirectoryHas(("S-1", "ann", "Ann Smith", "ann@new.example", null));

        await _users.UpdateNamesFromActiveDirectory([ann, ghost, builtIn], None);

        Assert.Equal(("ann", "Ann Smith", "ann@new.example", null, "hash"), Details(ann));
        Assert.Equal(("ghost", "Ghost", null, null, "hash"), Details(ghost));
        Assert.Equal("Ann", Stored(builtIn.Id)!.DisplayName);
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsyncAddsTheFullNameThenANumber()
    {
        var first = await DirectoryUserAsync("S-5", "jdoe");
        var second = await DirectoryUserAsync("S-6", "jdoe");
        var builtIn = await Get<IUserDatabase>().SaveAsync(new ServerUser { Username = "jdoe" }, None);
        DirectoryHas(("S-5", "jdoe", "J Doe", null, null), ("S-6", "jdoe", "J Doe", null, null));

        await _users.RenameDuplicateUsernamesAsync(None);

        Assert.Equal(["jdoe - J Doe", "jdoe - J Doe #2", "jdoe"], new[] { first, second, builtIn }.Select(u => Stored(u.Id)!.Username));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesKeepsTheDirectorysAccountAndRenamesTheOthersOld()
    {
        var users = new[] { await DirectoryUserAsync("S-5", "jdoe"), await DirectoryUserAsync("S-6", "JDoe"), await DirectoryUserAsync("S-7", "jdoe") };
        DirectoryHas(("S-6", "JDoe", "J Doe", null, null));

        await _users.RenameDuplicateUsernames(None);

        Assert.Equal(["jdoe_old", "JDoe", "jdoe_old1"], users.Select(u => Stored(u.Id)!.Username));
    }
}
