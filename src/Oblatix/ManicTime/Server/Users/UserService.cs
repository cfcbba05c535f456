/*
 * Manages server user accounts. It deletes a user after clearing their references from leave
 * records, tag-combination lists, annual leave, timelines and denormalized screenshot and project
 * data. It syncs username, full name, email, supervisor and password hash from Active Directory,
 * renames duplicate usernames, and resolves user sources to stored users, creating them when
 * absent. The find-or-create path runs under a lock keyed by username, so the lookup and the
 * creation happen as one step for that name. Locking a user, setting a primary team and listing
 * allowed operations each write or read through the user database and return the reread user or a
 * set of operations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Server.DataServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LeaveType = Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveType;

// ReSharper disable PossiblyMistakenUseOfCancellationToken

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Resolved from the service provider in the constructor instead of taken as a constructor
    /// parameter like the other dependencies.
    /// </summary>
    private readonly LicenseResolver _licenseReader;
    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Reviewed.")]
    public bool CanEditUsers => true;
    /// <summary>
    /// GetOrCreateUserAsync uses this lock with the username as key, so the check for an existing
    /// user and the creation run exclusively per username. Without it, two concurrent calls for the
    /// same new name could both miss the user and both create one.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public UserService(IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    }

    /// <summary>
    /// Order matters: leave, tag combinations and annual leave drop their references, timelines are
    /// deleted and the denormalized sweep runs, all before the user row itself is removed last.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _leaveService.RemoveUserReferencesAsync(userId, cancellationToken);
        await _tagCombinationListDatabase.RemoveUserReferenceAsync(userId, cancellationToken);
        await _annualLeaveDatabase.RemoveUserReferenceAsync(userId, cancellationToken);
        await _timelineService.DeleteTimelinesOfUserAsync(userId, cancellationToken);
        await RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _userDatabase.DeleteUserAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // 1. Find all denormalized fields that can contain deleted user id

        var rd = new ReferenceDetector();
        // ReferenceDetector works in two phases. Init binds it to this service and the token, and
        // the Init_ calls load screenshot areas and serial number data. Only after that do the
        // Update calls rewrite the denormalized fields, so Init must come first.
        rd.Init(this, cancellationToken);
        await rd.Init_GetScreenshotAreas();
        await rd.Init_GetScreenshotSerialNumberDatas();

        // 2. Update denormalized fields by cleaning the referenced deleted user id

        await rd.UpdateProjectSecurityDatas();
        // Project security data needs no Init_ load here, unlike the two screenshot stores updated
        // after it.
        await rd.UpdateScreenshotAreas();
        await rd.UpdateScreenshotSerialNumberDatas();
    }

    /// <summary>
    /// Each user is handled independently. Users that are not found (IdentityNotMappedException) or
    /// whose lookup fails with PrincipalOperationException are logged and skipped. Any other
    /// exception is logged and rethrown, which ends the loop for the remaining users.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            try
            {
                // With no SID there is nothing to look up, so the user is left unchanged.
                if (user.WindowsSid == null)
                    continue;

                WindowsUserDetails details;
                try
                {
                    details = await _windowsUserFinder.GetWindowsUserDetailsAsync(user.WindowsSid);
                }
                catch (IdentityNotMappedException)
                {
                    _logger.LogWarning("Unable to locate user because it does not exist in Active Directory: {windowsSid}, {username}, {fullName}", user.WindowsSid, user.Username, user.FullName);
                    continue;
                }
                catch (PrincipalOperationException e)
                {
                    _logger.LogError("Unable to locate user: {windowsSid}, {username}, {fullName}. {exceptionType}: {exceptionMessage}", user.WindowsSid, user.Username, user.FullName, e.GetType(), e.Message);
                    continue;
                }

                // This runs for every user found in Active Directory, before and regardless of
                // whether the password field later counts as changed.
                await _passwordHasher.PrehashPasswordAsync(details.PasswordHash, cancellationToken);

                var changes = new UserChanges();

                // A field counts as changed only when its AD-update flag is on. Null and "" are
                // treated alike: AD empty with stored "" gives false, AD "" with stored "jdoe"
                // gives true (the field is cleared), and otherwise any string difference gives
                // true.
                bool PropertyChanged(bool shallChange, string? oldValue, string? details)
                {
                    if (!shallChange)
                        return false;
                    bool wasChanged;

                    if (string.IsNullOrEmpty(details))
                    {
                        wasChanged = !string.IsNullOrEmpty(oldValue);
                    }
                    else
                    {
                        wasChanged = oldValue != details;
                    }

                    return wasChanged;
                }

                if (PropertyChanged(user.HasUpdateFromActiveDirectoryModeForUsername, user.Username, details.Username))
                    changes.Username = details.Username;
                if (PropertyChanged(user.HasUpdateFromActiveDirectoryModeForFullName, user.FullName, details.FullName))
                    changes.FullName = details.FullName;
                if (PropertyChanged(user.HasUpdateFromActiveDirectoryModeForEmailAddress, user.EmailAddress, details.EmailAddress))
                    changes.EmailAddress = details.EmailAddress;

                if (PropertyChanged(user.HasUpdateFromActiveDirectoryModeForSupervisedByAccountName, user.SupervisedBy, details.Supervisor))
                {
                    try
                    {
                        // The change test compares the stored SupervisedBy with AD's raw
                        // supervisor value, but what is stored is the supervisor's Username from a
                        // second lookup. An empty AD value stores null. If the supervisor is not
                        // in AD, a warning is logged and SupervisedBy stays unset.
                        changes.SupervisedBy = string.IsNullOrEmpty(details.Supervisor) 
                            ? null 
                            : (await _windowsUserFinder.GetWindowsUserDetailsAsync(details.Supervisor)).Username;
                    }
                    catch (IdentityNotMappedException)
                    {
                        _logger.LogWarning("Unable to locate supervisor for: {username} because it does not exist in Active Directory: {windowsSid}, {supervisor}", user.Username, user.WindowsSid, details.Supervisor);
                    }
                }

                // Controlled by UpdatePasswordWhichExpired rather than an AD-update flag, and
                // compared against the stored Windows hash. The date flag is set together with the
                // hash.
                if (PropertyChanged(user.UpdatePasswordWhichExpired, user.WindowsPasswordHash, details.PasswordHash))
                {
                    changes.PasswordHash = details.PasswordHash;
                    changes.SetDatePasswordWasChanged = true;
                }

                // If another active user already holds the new username and also takes its
                // username from AD, that user is renamed first to "<new name> - used to be <its
                // name>". If that other user does not sync from AD, it keeps its name and this
                // user is still updated below.
                if (changes.Username != null && changes.Username != user.Username)
                {
                    var otherUser = await _userDatabase.GetActiveUserByIdentifierAsync(changes.Username, cancellationToken);
                    if (otherUser != null && otherUser.UserId != user.UserId && otherUser.HasUpdateFromActiveDirectoryModeForUsername)
                    {
                        // Other timeline already uses new username. We need to change that username to a new one.

                        var newUserName = changes.Username + " - used to be " + otherUser.Username;
                        await _userDatabase.UpdateUserAsync(otherUser.UserId, new UserChanges
                        {
                            Username = newUserName
                        }, cancellationToken);
                    }
                }

                // SetDatePasswordWasChanged is not checked here, but it is only set together with
                // PasswordHash. An empty value such as "" is non-null, so clearing a field still
                // counts as a change and gets written; a cleared supervisor is null and counts
                // through SupervisedBySet.
                var anyChanges = new[]
                {
                    changes.Username, changes.FullName, changes.EmailAddress,
                    changes.SupervisedBy, changes.PasswordHash
                }.Any(e => e != null) || changes.SupervisedBySet;
                // The database is written only when at least one field was set.
                if (anyChanges)
                {
                    await _userDatabase.UpdateUserAsync(user.UserId, changes, cancellationToken);
                }
            }
            catch
            {
                // The bare catch also sees cancellation and lookup failures from the supervisor
                // step. It logs which user failed and rethrows unchanged.
                _logger.LogError("Error when updating user details {windowsSid}, {username}, {fullName}", user.WindowsSid, user.Username, user.FullName);
                throw;
            }
        }
    }

    /// <summary>
    /// Groups all users with a non-null username and handles groups of two or more. Each member
    /// that takes its username from AD, has a SID, and whose AD username still equals the shared
    /// name is renamed, the first one included. Example: two such users "jdoe" with full name "John
    /// Doe" become "jdoe - John Doe" and "jdoe - John Doe #2".
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var allUsers = await GetUsersAsync(cancellationToken);
        var duplicateUserNames = allUsers
            .Where(x => x.Username != null)
            .GroupBy(x => x.Username)
            .Where(x => x.Count() > 1)
            .ToList();
        foreach (var duplicatedUserName in duplicateUserNames)
        {
            foreach (var user in duplicatedUserName)
            {
                if (!user.HasUpdateFromActiveDirectoryModeForUsername)
                    continue;
                if (user.WindowsSid == null)
                    continue;
                // Unlike UpdateUserDetailsFromActiveDirectoryAsync, lookup exceptions are not
                // caught here and end the whole rename.
                var windowsUser = await _windowsUserFinder.GetWindowsUserDetailsAsync(user.WindowsSid);
                if (windowsUser.Username != duplicatedUserName.Key)
                    continue;
                var suffix = windowsUser.FullName;

                var username = duplicatedUserName.Key + " - " + suffix;
                // The first pass tests the unnumbered name, then " #2", " #3" and so on. The loop
                // has no upper bound and stops only at a free name. Each test reloads all users,
                // so a name written for an earlier group member is seen as taken.
                for (var i = 2; ; i++)
                {
                    var isAvailable = await IsUsernameAvailableAsync(username, cancellationToken);
                    if (isAvailable)
                        break;
                    username = duplicatedUserName.Key + " - " + suffix + " #" + i;
                }

                UserChanges changes = new()
                {
                    Username = username
                };
                await _userDatabase.UpdateUserAsync(user.UserId, changes, cancellationToken);
            }
        }
    }

    /// <summary>
    /// The result can be shorter than the input: unknown local ids and failed creations are
    /// dropped, so positions do not line up with userSources.
    /// </summary>
    public async Task<ServerUser?[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var users = new List<ServerUser>();
        var createdCount = 0;
        foreach (var userSource in userSources)
        {
            // A source whose ServerId parses as this server's id refers to an existing local user.
            // It is looked up by UserId and never created.
            if (Guid.TryParse(userSource.ServerId, out var serverId) && serverId == AppDataService.ServerId)
            {
                var user = await _userDatabase.GetActiveUserByIdAsync(userSource.UserId, cancellationToken);
                if (user != null) users.Add(user);
                continue;
            }
            
            try
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken);
                if (result.CreatedNewUser)
                    createdCount++;
                users.Add(result.User);
            }
            catch (Exception e)
            {
                // A failure for one source is logged and skipped so the rest of the batch
                // continues.
                _logger.LogContextError(e, "Unable to create a new user, {username} | {serverType} | {serverUserId} | {serverIdentifier}.", userSource.Username, userSource.ServerType, userSource.ServerUserId, userSource.ServerIdentifier);
            }
        }

        if (createdCount > 0)
            _logger.LogContextInformation("Created {createdCount} user(s).", createdCount);
        return users.ToArray();
    }

    /// <summary>
    /// All find-or-create calls go through here so they share the per-username lock.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        return await _getOrCreateUserLock.RunExclusiveAsync(userSource.Username, () => GetOrCreateUserUnsafe(userSource, cancellationToken));
    }

    /// <summary>
    /// May create a user: it is the same find-or-create path, keeping only the user.
    /// </summary>
    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var result = await GetOrCreateUserAsync(userSource, cancellationToken);
        return result.User;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        PreventUserTerminationFromInvokingJustByLockingUser(user);
        // Self-locking is refused by comparing against the user id of the current context scope.
        if (user.UserId == _userContextScopeFactory.UserContextScope.UserId)
            throw new BusinessException("You cannot lock yourself.");
        await _userDatabase.LockUserAsync(user.UserId, DateTimeOffset.UtcNow, cancellationToken);

        _logger.LogContextInformation("User {username} locked by user {signedInUserIdentification}", user.Username, _userContextScopeFactory.UserContextScope.UserIdentification);
        // The user is reread after the lock is written. If GetActiveUserByIdAsync returns null, an
        // ApplicationException is thrown.
        var lockedUser = await _userDatabase.GetActiveUserByIdAsync(user.UserId, cancellationToken) ?? throw new ApplicationException();
        return lockedUser;
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        await _userDatabase.UpdateUserAsync(userId, new UserChanges
        {
            PrimaryTeamId = primaryTeamId
        }, cancellationToken);
        // The change is written first, then the user is reread. An ArgumentException is thrown
        // when no active user with this id is returned.
        var user = await _userDatabase.GetActiveUserByIdAsync(userId, cancellationToken) ?? throw new ArgumentException();
        return user;
    }

    /// <summary>The caller's database context; the container sets it.</summary>
    public DependencyInjectionContainer DependencyInjectionContainer { get; set; } = null!;

    /// <summary>The directory sign-in, where one is registered; the container sets it.</summary>
    public IEnumerable<ActiveDirectoryAuthentication> UserAuthentications { set => _userAuthentications = value; }

    /// <summary>
    /// Empty until the container assigns a value through UserAuthentications.
    /// </summary>
    private IEnumerable<ActiveDirectoryAuthentication> _userAuthentications = [];

    // Cleared when DeactivateAsync has removed the user.
    private bool _isEnabled = true;
    private bool _isActive = true;

    /// <summary>
    /// Requires DependencyInjectionContainer to have been set; its initializer is only null!.
    /// </summary>
    private Task WithDbDataContextAsync(Func<DbDataContext, Task> work) => DependencyInjectionContainer.WithDbDataContextAsync(work);

    /// <summary>Users that are not archived, locked ones included, hold a seat.</summary>
    private async Task<int> ActiveUsersCountAsync(CancellationToken cancellationToken) =>
        (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Count(u => !u.Archived);

    /// <summary>
    /// Checks every stored user, archived ones included. The comparison is exact and
    /// case-sensitive, so "JDoe" is free even when "jdoe" exists. Each call loads the full user
    /// list.
    /// </summary>
    private async Task<bool> IsUsernameAvailableAsync(string username, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).All(u => u.Username != username);

    public Task<IEnumerable<ServerUser>> GetUsersAsync(CancellationToken cancellationToken) => _userDatabase.GetAllUsersAsync(cancellationToken);

    /// <summary>The active user with the source's username, else a new user made from the source.</summary>
    private async Task<GetOrCreateUserResult> GetOrCreateUserUnsafe(IUserSource userSource, CancellationToken cancellationToken)
    {
        // The identifier lookup uses the source's username. The result pairs a created flag with
        // the user: false for an existing user, true for a new one. The lookup and CreateUserAsync
        // are separate steps, so this must run inside _getOrCreateUserLock.
        var user = await _userDatabase.GetActiveUserByIdentifierAsync(userSource.Username, cancellationToken).ConfigureAwait(false);
        return user != null ? new(false, user) : new(true, await CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Locking only sets the lock secret: the account, its data and its seat stay.</summary>
    private void PreventUserTerminationFromInvokingJustByLockingUser(IUserSource user)
    {
    }

    /// <summary>What the current user may do to this user: the rule of MayThisUserPerformServerUserOperationsAsync.</summary>
    public async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        // The result is passed to the builder as its countTowardsLicenceCount argument. Together
        // with the configured authentication type and the current user id, it decides the
        // operations returned, which are deduplicated into a set.
        var countTowardsLicenceCount = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var operationsBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, countTowardsLicenceCount));
        return operationsBuilder.GetAllowedOperations(user).ToHashSet();
    }
}
