/*
 * Maps the server's tables for Entity Framework Core. DbDataContext holds the users, role
 * memberships, timelines and timeline tags, along with leave, request and preference tables.
 * DbAdminDataContext derives from it and adds many widget, report and setting tables. Because of
 * that inheritance, one admin context can be handed to code that asks for either type, as
 * DependencyInjectionContainer does. ServerRoleMember and UserTimeline are the row classes for
 * role membership and timelines.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The server's database, one SQLite file under the data directory.
/// </summary>
public class DbDataContext : DbContext
{
    /// <summary>
    /// The options, and with them the database provider and connection, come from whoever builds
    /// the context; the context sets none itself.
    /// </summary>
    public DbDataContext(DbContextOptions options) : base(options)
    {
    }

    /// <summary>
    /// Users of every authentication type, told apart by UserType and UserKey, as the login lookup
    /// and the administrator seeding show.
    /// </summary>
    public DbSet<ServerUser> ServerUser { get; set; }

    /// <summary>
    /// Links a role name to a ServerUser.Id; the seeded administrator is given AdministratorsRole
    /// through this table.
    /// </summary>
    public DbSet<ServerRoleMember> ServerRoleMember { get; set; }

    /// <summary>
    /// Timelines, each tied to its owner through UserId.
    /// </summary>
    public DbSet<UserTimeline> UserTimeline { get; set; }

    /// <summary>
    /// Tags that point at a UserTimeline.Id through TimelineId.
    /// </summary>
    public DbSet<TimelineTag> TimelineTag { get; set; }

    // The tables of the user service.
    public DbSet<BillableAccessRequest> BillableAccessRequest { get; set; }
    public DbSet<ContentEditorCanSkipApprovalRequest> ContentEditorCanSkipApprovalRequest { get; set; }
    public DbSet<CurrentWorkspaceSection> CurrentWorkspaceSection { get; set; }
    public DbSet<CustomWorkTimeSetting> CustomWorkTimeSetting { get; set; }
    public DbSet<GoalIncomingChange> GoalIncomingChange { get; set; }
    public DbSet<LeaveRequest> LeaveRequest { get; set; }
    public DbSet<LeaveType> LeaveType { get; set; }
    public DbSet<NewEmployeeWorkplaceRule> NewEmployeeWorkplaceRule { get; set; }
    public DbSet<NewEmployeeWorkplaceRuleIpValidation> NewEmployeeWorkplaceRuleIpValidation { get; set; }
    public DbSet<NewHistoryRecord> NewHistoryRecord { get; set; }
    public DbSet<NewWorkplaceRequest> NewWorkplaceRequest { get; set; }
    public DbSet<Notification> Notification { get; set; }
    public DbSet<PasswordReset> PasswordReset { get; set; }
    public DbSet<ReportShareRule> ReportShareRule { get; set; }
    public DbSet<ServerUserDashboard> ServerUserDashboard { get; set; }
    public DbSet<StateSnapshot> StateSnapshot { get; set; }
    public DbSet<TagCombinationList> TagCombinationList { get; set; }
    public DbSet<Team> Team { get; set; }
    public DbSet<TeamLeaveRequest> TeamLeaveRequest { get; set; }
    public DbSet<TeamTimeEntryRule> TeamTimeEntryRule { get; set; }
    public DbSet<TimelineDataCleaningSchedule> TimelineDataCleaningSchedule { get; set; }
    public DbSet<TimelineGetOnlyRetentionR> TimelineGetOnlyRetentionR { get; set; }
    public DbSet<TimelineShare> TimelineShare { get; set; }
    public DbSet<UserGroupMembership> UserGroupMembership { get; set; }
    public DbSet<UserLeave> UserLeave { get; set; }
    public DbSet<UserMergeRequest> UserMergeRequest { get; set; }
    public DbSet<UserPreferences> UserPreferences { get; set; }
    public DbSet<UserTimelinePermission> UserTimelinePermission { get; set; }
    public DbSet<UserTimelineRemoteData> UserTimelineRemoteData { get; set; }
}

/// <summary>
/// The same context under the name the administrative code uses.
/// </summary>
public class DbAdminDataContext : DbDataContext
{
    /// <summary>
    /// Hands its options to DbDataContext, so the admin context has every table of the base context
    /// plus the ones below.
    /// </summary>
    public DbAdminDataContext(DbContextOptions options) : base(options)
    {
    }

    /// <summary>
    /// The tables from here down can only be reached through the admin context. This is why
    /// DependencyInjectionContainer offers a separate call that passes the admin type.
    /// </summary>
    public DbSet<AddAndStopTimerWidget> AddAndStopTimerWidget { get; set; }
    public DbSet<AddTimeRuleUserWidget> AddTimeRuleUserWidget { get; set; }
    public DbSet<AutoAdjustRuleUserWidget> AutoAdjustRuleUserWidget { get; set; }
    public DbSet<BillableAndNonBillableTimeWidget> BillableAndNonBillableTimeWidget { get; set; }
    public DbSet<BillableProjectsOfCoWorkerUserWidget> BillableProjectsOfCoWorkerUserWidget { get; set; }
    public DbSet<BillableProjectsOfMemberWidget> BillableProjectsOfMemberWidget { get; set; }
    public DbSet<BillableProjectsUserWidget> BillableProjectsUserWidget { get; set; }
    public DbSet<CalendarSyncGoogleLog> CalendarSyncGoogleLog { get; set; }
    public DbSet<CalendarSyncUserWidget> CalendarSyncUserWidget { get; set; }
    public DbSet<ClockifyEntry> ClockifyEntry { get; set; }
    public DbSet<CoWorkerNotifyUserWidget> CoWorkerNotifyUserWidget { get; set; }
    public DbSet<CoworkersProjectsUserWidget> CoworkersProjectsUserWidget { get; set; }
    public DbSet<DurationOfApproversWorkspaceSection> DurationOfApproversWorkspaceSection { get; set; }
    public DbSet<DurationOfCoworkerWorkspaceSection> DurationOfCoworkerWorkspaceSection { get; set; }
    public DbSet<DurationOfMergedTagsAndActivitiesWidget> DurationOfMergedTagsAndActivitiesWidget { get; set; }
    public DbSet<ExcludeInAppActivityUserWidget> ExcludeInAppActivityUserWidget { get; set; }
    public DbSet<FilterWidget> FilterWidget { get; set; }
    public DbSet<FilteredProjectsUserWidget> FilteredProjectsUserWidget { get; set; }
    public DbSet<GoogleCalendarSyncUserWidget> GoogleCalendarSyncUserWidget { get; set; }
    public DbSet<GoogleCalendarSyncWizardUserWidget> GoogleCalendarSyncWizardUserWidget { get; set; }
    public DbSet<InsightsConfiguration> InsightsConfiguration { get; set; }
    public DbSet<ManageWorkspaceUserWidget> ManageWorkspaceUserWidget { get; set; }
    public DbSet<MyReport> MyReport { get; set; }
    public DbSet<ProjectNoteUserRule> ProjectNoteUserRule { get; set; }
    public DbSet<ProjectNoteUserWidget> ProjectNoteUserWidget { get; set; }
    public DbSet<ProjectsStatusUserWidget> ProjectsStatusUserWidget { get; set; }
    public DbSet<RecentProjectsUserWidget> RecentProjectsUserWidget { get; set; }
    public DbSet<RenameActivityRuleUserWidget> RenameActivityRuleUserWidget { get; set; }
    public DbSet<SharedReport> SharedReport { get; set; }
    public DbSet<SiaSuggestedActivity> SiaSuggestedActivity { get; set; }
    public DbSet<SlackNotification> SlackNotification { get; set; }
    public DbSet<SlackNotificationsWizardUserWidget> SlackNotificationsWizardUserWidget { get; set; }
    public DbSet<StaleTrackingUser> StaleTrackingUser { get; set; }
    public DbSet<SuggestedActivity> SuggestedActivity { get; set; }
    public DbSet<TagsUserWidget> TagsUserWidget { get; set; }
    public DbSet<TaskUserWidget> TaskUserWidget { get; set; }
    public DbSet<TeamLeave> TeamLeave { get; set; }
    public DbSet<TimeInPlaceUserWidget> TimeInPlaceUserWidget { get; set; }
    public DbSet<TimeToApproveWorkspaceSection> TimeToApproveWorkspaceSection { get; set; }
    public DbSet<TimeZoneUserWidget> TimeZoneUserWidget { get; set; }
    public DbSet<TimelineScreenshot> TimelineScreenshot { get; set; }
    public DbSet<TimerWidget> TimerWidget { get; set; }
    public DbSet<UsageChart> UsageChart { get; set; }
    public DbSet<UserAutomation> UserAutomation { get; set; }
    public DbSet<UserAvatar> UserAvatar { get; set; }
    public DbSet<UserCollaborationGoal> UserCollaborationGoal { get; set; }
    public DbSet<UserDevice> UserDevice { get; set; }
    public DbSet<UserGroup> UserGroup { get; set; }
    public DbSet<UserGroupProject> UserGroupProject { get; set; }
    public DbSet<UserServerPermission> UserServerPermission { get; set; }
}

/// <summary>
/// One row per user per role; UserId is a ServerUser.Id, and RoleName starts as an empty string
/// rather than null.
/// </summary>
public class ServerRoleMember
{
    public int Id { get; set; }
    public string RoleName { get; set; } = "";
    public int UserId { get; set; }
}

public class UserTimeline
{
    public int Id { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// OwnerId only reads UserId and has no setter, so by EF Core convention it is not mapped and
    /// adds no column.
    /// </summary>
    public int OwnerId => UserId;
    public string TimelineKey { get; set; } = "";
    /// <summary>
    /// Compared with ServerTagTimelineService.SchemaName to tell a user's server tag timeline from
    /// their other timelines.
    /// </summary>
    public string SchemaName { get; set; } = "";
    public string? DisplayName { get; set; }
    /// <summary>
    /// UpdatedUtcTime, CurrentChangeId, Version and DeviceDisplayName are passed as they are to the
    /// admin timeline list.
    /// </summary>
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string? Version { get; set; }
    public string? DeviceDisplayName { get; set; }
}
