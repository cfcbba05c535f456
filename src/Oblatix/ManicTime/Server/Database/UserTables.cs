/*
 * Declares the row classes Entity Framework Core maps for user-related tables. Four abstract bases
 * supply the shared columns. Row gives the Id, UserRow a UserId, CurrentUserRow a CurrentUserId,
 * and RequestRow a sender and a receiver id. Most tables are empty classes that only pick a base,
 * so the column naming a table's user is read from its base. A few tables add columns of their
 * own, and Team holds its members as a list.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

// The tables that the user service cleans, each with the columns it reads. The base classes are
// not tables: each class below is a table of its own.

public abstract class Row { public int Id { get; set; } }
/// <summary>
/// UserId holds a ServerUser.Id.
/// </summary>
public abstract class UserRow : Row { public int UserId { get; set; } }
/// <summary>
/// Tables on this base name their user in CurrentUserId, not UserId, so a query for a user's rows
/// in them must use that column.
/// </summary>
public abstract class CurrentUserRow : Row { public int CurrentUserId { get; set; } }
/// <summary>
/// A request row names both the sending and the receiving user, so finding all of a user's requests
/// means checking both columns.
/// </summary>
public abstract class RequestRow : Row { public int RequestFromUserId { get; set; } public int RequestToUserId { get; set; } }

/// <summary>
/// History entries keep the time, source and type as text, with old and new data that may each be
/// null.
/// </summary>
public class NewHistoryRecord : Row
{
    public DateTime Created { get; set; }
    public string Source { get; set; } = "";
    public string Type { get; set; } = "";
    public string? OldData { get; set; }
    public string? NewData { get; set; }
}

public class AddAndStopTimerWidget : CurrentUserRow;
public class AddTimeRuleUserWidget : CurrentUserRow;
public class AutoAdjustRuleUserWidget : CurrentUserRow;
public class BillableAndNonBillableTimeWidget : CurrentUserRow;
public class BillableProjectsOfCoWorkerUserWidget : CurrentUserRow;
public class BillableProjectsOfMemberWidget : CurrentUserRow;
public class BillableProjectsUserWidget : CurrentUserRow;
public class CalendarSyncUserWidget : CurrentUserRow;
public class CoWorkerNotifyUserWidget : CurrentUserRow;
public class CoworkersProjectsUserWidget : CurrentUserRow;
public class DurationOfApproversWorkspaceSection : CurrentUserRow;
public class DurationOfCoworkerWorkspaceSection : CurrentUserRow;
public class DurationOfMergedTagsAndActivitiesWidget : CurrentUserRow;
public class ExcludeInAppActivityUserWidget : CurrentUserRow;
public class FilterWidget : CurrentUserRow;
public class FilteredProjectsUserWidget : CurrentUserRow;
public class GoogleCalendarSyncUserWidget : CurrentUserRow;
public class GoogleCalendarSyncWizardUserWidget : CurrentUserRow;
public class ManageWorkspaceUserWidget : CurrentUserRow;
public class ProjectNoteUserWidget : CurrentUserRow;
public class ProjectsStatusUserWidget : CurrentUserRow;
public class RecentProjectsUserWidget : CurrentUserRow;
public class RenameActivityRuleUserWidget : CurrentUserRow;
public class SlackNotificationsWizardUserWidget : CurrentUserRow;
public class TagsUserWidget : CurrentUserRow;
public class TaskUserWidget : CurrentUserRow;
public class TimeInPlaceUserWidget : CurrentUserRow;
public class TimeToApproveWorkspaceSection : CurrentUserRow;
public class TimeZoneUserWidget : CurrentUserRow;
public class TimerWidget : CurrentUserRow;
public class UserCollaborationGoal : CurrentUserRow;
public class CalendarSyncGoogleLog : UserRow;
public class CurrentWorkspaceSection : UserRow;
public class CustomWorkTimeSetting : UserRow;
public class GoalIncomingChange : UserRow;
public class InsightsConfiguration : UserRow;
public class MyReport : UserRow;
public class Notification : UserRow;
public class ProjectNoteUserRule : UserRow;
public class ReportShareRule : UserRow;
public class ServerUserDashboard : UserRow;
public class StateSnapshot : UserRow;
public class TeamLeaveRequest : UserRow;
public class TeamTimeEntryRule : UserRow;
public class TimelineScreenshot : UserRow;
public class UsageChart : UserRow;
public class UserAutomation : UserRow;
public class UserAvatar : UserRow;
public class UserDevice : UserRow;
public class UserGroup : UserRow;
public class UserPreferences : UserRow;
public class UserServerPermission : UserRow;
public class UserTimelineRemoteData : UserRow;
public class BillableAccessRequest : RequestRow;
public class ContentEditorCanSkipApprovalRequest : RequestRow;
public class NewWorkplaceRequest : RequestRow;
/// <summary>
/// These four tables carry only an Id, so no column here ties their rows to a user.
/// </summary>
public class SiaSuggestedActivity : Row;
public class SuggestedActivity : Row;
public class TimelineDataCleaningSchedule : Row;
public class TimelineGetOnlyRetentionR : Row;
public class ClockifyEntry : Row { public int ManicTimeUserId { get; set; } }
/// <summary>
/// These two rule tables carry a MergeUserId beside their UserId.
/// </summary>
public class NewEmployeeWorkplaceRule : UserRow { public int MergeUserId { get; set; } }
public class NewEmployeeWorkplaceRuleIpValidation : UserRow { public int MergeUserId { get; set; } }
public class PasswordReset : Row { public DateTime Created { get; set; } }
public class SharedReport : Row { public int CreatedById { get; set; } }
public class SlackNotification : Row { public string? SlackUserId { get; set; } }
public class StaleTrackingUser : Row { public int CheckedUserId { get; set; } }
public class TeamLeave : Row { public int ReportUserGroupId { get; set; } }
public class TimelineShare : Row { public int Check { get; set; } public int CreatedByUserId { get; set; } }
public class UserGroupMembership : Row { public int MemberUserId { get; set; } }
public class UserGroupProject : UserRow { public int ReportUserGroupId { get; set; } }
/// <summary>
/// A merge request names the source user and the target user.
/// </summary>
public class UserMergeRequest : Row { public int FromUserId { get; set; } public int ToUserId { get; set; } }
public class UserTimelinePermission : UserRow { public int TimelineId { get; set; } }
/// <summary>
/// LeaveService deletes rows of this table in two separate calls: one matches the three absence
/// columns, the other matches UserId.
/// </summary>
public class LeaveRequest : UserRow { public int AbsenceRequestFromUserId { get; set; } public int AbsenceRequestToUserId { get; set; } public int AbsenceRequestMergeUserId { get; set; } }
/// <summary>
/// User is a navigation to the owning ServerUser; AnnualLeaveDatabase loads it with Include, and it
/// stays null unless it is loaded.
/// </summary>
public class UserLeave : UserRow { public ServerUser User { get; set; } = null!; }
public class TagCombinationList : UserRow;
/// <summary>
/// TeamMember has no set of its own in the contexts; its rows are reached through Team.Members.
/// </summary>
public class TeamMember : UserRow { public int TeamId { get; set; } }

public class Team : Row
{
    public List<TeamMember> Members { get; set; } = [];

    /// <summary>
    /// Removes every member entry with that user id from the in-memory list, or none if absent. It
    /// returns the same team so calls can be chained. Nothing is saved here.
    /// </summary>
    public Team RemoveMember(int userId)
    {
        Members.RemoveAll(m => m.UserId == userId);
        return this;
    }
}
