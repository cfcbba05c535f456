/*
 * Deactivates a server user and handles several smaller user tasks: building a user source,
 * finding exactly one stored user, purging old password resets, checking the user licence limit
 * and collecting allowed operations. Every database step runs inside a lambda handed to
 * DependencyInjectionContainer, usually one table per call, awaited strictly one after another.
 * DeactivateAsync loads the user and opens a transaction on its own context. It then writes a
 * history record and removes workspace, goal, group and timeline rows, then calls
 * RemoveAllUserReferencesAsync for the wider table-by-table sweep. Last, it clears the cached
 * user, resets the password date, saves and commits.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.User;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.HttpContracts.ServerResults;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Provides a mechanism to manage <see cref="ServerUser"/>s within the application.
/// </summary>
public partial class UserService
  : IUserService
{
  /// <summary>
  /// Creates an <see cref="IUserSource"/> instance from <paramref name="username"/>,
  /// <paramref name="password"/> and <paramref name="token"/> parameters.
  /// </summary>
  /// <param name="username">An <see cref="ServerUser"/> username.</param>
  /// <param name="displayName">An <see cref="ServerUser"/> display name.</param>
  /// <param name="password">An <see cref="ServerUser"/> (clear text) password.</param>
  /// <param name="token">An <see cref="ServerUser"/> token.</param>
  /// <param name="cookieSecret">Secret used in creating <see cref="ClaimTypes.Sid"/> id claim.</param>
  /// <param name="lockSecret">Secret used in protecting password from brute force attempts.</param>
  /// <param name="passwordResetSecret">
  /// Secret used in protecting password on reset password operation.
  /// </param>
  public IUserSource CreateUserSource(
    string username,
    string displayName = null,
    string password = null,
    string token = null,
    string cookieSecret = null,
    string lockSecret = null,
    string passwordResetSecret = null)
  {
    // All seven arguments are passed through to the ManicTimeUser constructor in the same order;
    // any optional argument the caller leaves out arrives there as null.
    return new ManicTimeUser(
      username,
      displayName,
      password,
      token,
      cookieSecret,
      lockSecret,
      passwordResetSecret);
  }

  /// <summary>
  /// Forgets <see cref="ServerUser"/> password.
  /// </summary>
  /// <param name="manicTimeUser">
  /// <see cref="ManicTimeUser"/> used to find the matching <see cref="ServerUser"/>.
  /// </param>
  /// <param name="cancellationToken">Cancellation token</param>
  public async Task<ServerUser> ForgetPasswordAsync(
    ManicTimeUser manicTimeUser,
    CancellationToken cancellationToken)
  {
    // Despite its name, this method only looks up the stored user that matches manicTimeUser and
    // returns it, throwing when the match is not exactly one row.
    return await DependencyInjectionContainer.WithDbDataContext<Task<ServerUser>>(async dbContext =>
    {
      // Every match is loaded into an array, not just the first, so the length can tell none, one
      // and many apart.
      var serverUser = await dbContext.GetServerUser(manicTimeUser).ToArrayAsync(cancellationToken);

      // Exactly one match is the only case that returns normally.
      if (serverUser.Length == 1)
        return serverUser[0];

      // An empty result means GetServerUser found no row for the given ManicTimeUser.
      if (serverUser.Length == 0)
      {
        throw new ManicTimeUserServiceException(ManicTimeUserServiceError.UserNotFound);
      }

      // Reached for two or more matches; for example three rows with the same login give
      // MultipleMatchingUsers rather than picking one of them.
      throw new ManicTimeUserServiceException(ManicTimeUserServiceError.MultipleMatchingUsers);
    });
  }

  /// <summary>
  /// Removes all expired <see cref="ServerUser"/> password resets.
  /// </summary>
  /// <param name="cancellationToken">Cancellation token</param>
  public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
  {
    await WithDbDataContextAsync(dbContext => {
      // Despite its name, currentDateTime holds the cutoff, not the present time. With the clock
      // at 12:00 UTC and PasswordResetExpiresIn set to one hour, it is 11:00 UTC.
      var currentDateTime =
        DateTime.UtcNow - ServerContext.AppSettings.PasswordResetExpiresIn;

      // The comparison is strict, so with the example cutoff a reset created at 10:59 is deleted
      // and one created at exactly 11:00 is kept.
      return dbContext.PasswordReset
        .Where(passwordReset => passwordReset.Created < currentDateTime)
        .DeleteFromQueryAsync(cancellationToken);
    });
  }

  /// <summary>
  /// Removes every row tied to the user, table by table, but not the user row: DeactivateAsync marks it.
  /// Where a table links two users (from/to, request/merge), rows are matched on either side, so a
  /// request the user sent and one the user received both go.
  /// </summary>
  async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
  {
    // Each table is handled in its own container call, awaited before the next starts, and each
    // lambda only marks rows with RemoveRange; none of these steps calls SaveChangesAsync itself.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.ContentEditorCanSkipApprovalRequest
        .RemoveRange(
          dbContext.ContentEditorCanSkipApprovalRequest
            .Where(w => w.RequestFromUserId == user.Id || w.RequestToUserId == user.Id)
      );
    });
    // Matches on either side of the request, so access requests the user sent and ones the user
    // was asked to grant are both removed.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.BillableAccessRequest
        .RemoveRange(
          dbContext.BillableAccessRequest
            .Where(w => w.RequestFromUserId == user.Id || w.RequestToUserId == user.Id)
        );
    });
    // A rule row goes if the user is either its UserId or its MergeUserId.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.NewEmployeeWorkplaceRule
        .RemoveRange(
          dbContext.NewEmployeeWorkplaceRule
            .Where(w => w.UserId == user.Id || w.MergeUserId == user.Id)
        );
    });
    // Same two-sided match as the workplace rules: the user as merge target or as owner.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.NewEmployeeWorkplaceRuleIpValidation
        .RemoveRange(
          dbContext.NewEmployeeWorkplaceRuleIpValidation
            .Where(
              w => w.MergeUserId == user.Id || w.UserId == user.Id
            )
        );
    });
    // Notifications addressed to the user, matched on UserId alone.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.Notification
        .RemoveRange(
          dbContext.Notification
            .Where(w => w.UserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.Notification
        .RemoveRange(
          dbContext.Notification
            .Where(w => w.UserId == user.Id)
        );
    });
    // A leave request is removed if the user appears in any of its three roles: requester,
    // addressee or merge user.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.LeaveRequest
        .RemoveRange(
          dbContext.LeaveRequest
            .Where(w => w.AbsenceRequestFromUserId == user.Id || w.AbsenceRequestToUserId == user.Id
                                                              || w.AbsenceRequestMergeUserId == user.Id)
        );
    });
    // Team leave rows are not keyed on the user directly; a row goes when its ReportUserGroupId
    // points at a UserGroup whose UserId is this user, worked out by the Any subquery.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TeamLeave.RemoveRange(
        dbContext.TeamLeave.Where(w => dbContext.UserGroup.Any(g => g.Id == w.ReportUserGroupId && g.UserId == user.Id))); });

    // Same group-based match for group projects. Both of these run before the UserGroup removal
    // further down, because the filter looks those group rows up.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserGroupProject.RemoveRange(dbContext.UserGroupProject.Where(w => dbContext.UserGroup.Any(g => g.Id == w.ReportUserGroupId && g.UserId == user.Id))); });

    // These are the user's own leave requests, matched on UserId, as opposed to the role-based
    // match above.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.LeaveRequest
        .RemoveRange(
          dbContext.LeaveRequest
            .Where(w => w.UserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.UserLeave
        .RemoveRange(
          dbContext.UserLeave
            .Where(w => w.UserId == user.Id)
        );
    });

    // Widget tables from here on are keyed on CurrentUserId, the user the widget belongs to.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.BillableProjectsUserWidget.RemoveRange(
        dbContext.BillableProjectsUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserDevice.RemoveRange(dbContext.UserDevice.Where(w => w.UserId == user.Id)); });

    // Shared reports are matched on CreatedById, so only reports the user created are removed.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SharedReport.RemoveRange(dbContext.SharedReport.Where(w => w.CreatedById == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.FilteredProjectsUserWidget.RemoveRange(
        dbContext.FilteredProjectsUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.RecentProjectsUserWidget.RemoveRange(
        dbContext.RecentProjectsUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimeInPlaceUserWidget.RemoveRange(
        dbContext.TimeInPlaceUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    // Stale tracking rows are keyed on CheckedUserId, the user being checked.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.StaleTrackingUser.RemoveRange(dbContext.StaleTrackingUser.Where(w => w.CheckedUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.CoWorkerNotifyUserWidget.RemoveRange(
        dbContext.CoWorkerNotifyUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimeZoneUserWidget.RemoveRange(
        dbContext.TimeZoneUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    // Group rows owned by the user go only after the group-linked team leave and group project
    // rows above have been matched.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserGroup.RemoveRange(dbContext.UserGroup.Where(w => w.UserId == user.Id)); });

    // This second pass on group projects matches rows whose own UserId is the user, not rows
    // reached through a group.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserGroupProject.RemoveRange(dbContext.UserGroupProject.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ProjectNoteUserWidget.RemoveRange(
        dbContext.ProjectNoteUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.GoogleCalendarSyncWizardUserWidget.RemoveRange(
        dbContext.GoogleCalendarSyncWizardUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.BillableProjectsOfCoWorkerUserWidget.RemoveRange(
        dbContext.BillableProjectsOfCoWorkerUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.MyReport.RemoveRange(dbContext.MyReport.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.AddTimeRuleUserWidget.RemoveRange(
        dbContext.AddTimeRuleUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.RenameActivityRuleUserWidget.RemoveRange(
        dbContext.RenameActivityRuleUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ExcludeInAppActivityUserWidget.RemoveRange(
        dbContext.ExcludeInAppActivityUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.AutoAdjustRuleUserWidget.RemoveRange(
        dbContext.AutoAdjustRuleUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    // The user's stored preferences, keyed on UserId.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.UserPreferences
        .RemoveRange(
          dbContext.UserPreferences
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserAvatar.RemoveRange(dbContext.UserAvatar.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ManageWorkspaceUserWidget.RemoveRange(
        dbContext.ManageWorkspaceUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    // Merge requests are matched from either end, so requests to merge this user into another and
    // from another into this one are both removed.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.UserMergeRequest
        .RemoveRange(
          dbContext.UserMergeRequest
            .Where(w => w.FromUserId == user.Id || w.ToUserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimeToApproveWorkspaceSection.RemoveRange(
        dbContext.TimeToApproveWorkspaceSection.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.StateSnapshot
        .RemoveRange(
          dbContext.StateSnapshot
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.TeamTimeEntryRule
        .RemoveRange(
          dbContext.TeamTimeEntryRule
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UsageChart.RemoveRange(dbContext.UsageChart.Where(w => w.UserId == user.Id)); });

    // SlackUserId is compared as text against the user's numeric Id turned into a string, so a
    // user with Id 42 matches rows whose SlackUserId is "42".
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SlackNotification.RemoveRange(
        dbContext.SlackNotification.Where(w => w.SlackUserId == user.Id.ToString())); });
    // This table is matched on the row's own Id equalling the user's Id, not on a user column.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SiaSuggestedActivity.RemoveRange(
        dbContext.SiaSuggestedActivity.Where(w => w.Id == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SlackNotificationsWizardUserWidget.RemoveRange(
        dbContext.SlackNotificationsWizardUserWidget.Where(w => w.CurrentUserId == user.Id)); });
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.AddAndStopTimerWidget.RemoveRange(
        dbContext.AddAndStopTimerWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserServerPermission.RemoveRange(
        dbContext.UserServerPermission.Where(w => w.UserId == user.Id)); });

    // Entries are linked through ManicTimeUserId.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ClockifyEntry.RemoveRange(
        dbContext.ClockifyEntry.Where(w => w.ManicTimeUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.BillableAccessRequest
        .RemoveRange(
          dbContext.BillableAccessRequest
            .Where(w => w.RequestFromUserId == user.Id || w.RequestToUserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TaskUserWidget.RemoveRange(
        dbContext.TaskUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.GoogleCalendarSyncUserWidget.RemoveRange(
        dbContext.GoogleCalendarSyncUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.DurationOfMergedTagsAndActivitiesWidget.RemoveRange(
        dbContext.DurationOfMergedTagsAndActivitiesWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.InsightsConfiguration.RemoveRange(
        dbContext.InsightsConfiguration.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.BillableProjectsOfMemberWidget.RemoveRange(
        dbContext.BillableProjectsOfMemberWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.BillableAndNonBillableTimeWidget.RemoveRange(
        dbContext.BillableAndNonBillableTimeWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.CoworkersProjectsUserWidget.RemoveRange(
        dbContext.CoworkersProjectsUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TagsUserWidget.RemoveRange(
        dbContext.TagsUserWidget.Where(w => w.CurrentUserId == user.Id)); });
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.NewEmployeeWorkplaceRule
        .RemoveRange(
          dbContext.NewEmployeeWorkplaceRule
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimelineScreenshot.RemoveRange(
        dbContext.TimelineScreenshot.Where(w => w.UserId == user.Id)); });

    // Team leave requests the user made, keyed on UserId.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.TeamLeaveRequest
        .RemoveRange(
          dbContext.TeamLeaveRequest
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.CalendarSyncUserWidget.RemoveRange(
        dbContext.CalendarSyncUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.DurationOfApproversWorkspaceSection.RemoveRange(
        dbContext.DurationOfApproversWorkspaceSection.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimerWidget.RemoveRange(
        dbContext.TimerWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.DurationOfCoworkerWorkspaceSection.RemoveRange(
        dbContext.DurationOfCoworkerWorkspaceSection.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserServerPermission.RemoveRange(
        dbContext.UserServerPermission.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.TeamTimeEntryRule
        .RemoveRange(
          dbContext.TeamTimeEntryRule
            .Where(w => w.UserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.StateSnapshot
        .RemoveRange(
          dbContext.StateSnapshot
            .Where(w => w.UserId == user.Id)
        );
    });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserCollaborationGoal.RemoveRange(
        dbContext.UserCollaborationGoal.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.FilterWidget.RemoveRange(
        dbContext.FilterWidget.Where(w => w.CurrentUserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ProjectsStatusUserWidget.RemoveRange(
        dbContext.ProjectsStatusUserWidget.Where(w => w.CurrentUserId == user.Id)); });

    // Dashboards belonging to the user.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.ServerUserDashboard
        .RemoveRange(
          dbContext.ServerUserDashboard
            .Where(w => w.UserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.UserAutomation.RemoveRange(dbContext.UserAutomation.Where(w => w.UserId == user.Id)); });

    // Share rules keyed on UserId.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.ReportShareRule
        .RemoveRange(
          dbContext.ReportShareRule
            .Where(w => w.UserId == user.Id)
        );
    });
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.CalendarSyncGoogleLog.RemoveRange(
        dbContext.CalendarSyncGoogleLog.Where(w => w.UserId == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.ProjectNoteUserRule.RemoveRange(
        dbContext.ProjectNoteUserRule.Where(w => w.UserId == user.Id)); });

    // Workplace requests are matched on both RequestFromUserId and RequestToUserId, so requests in
    // either direction go.
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => {
      dbContext.NewWorkplaceRequest.RemoveRange(
        dbContext.NewWorkplaceRequest.Where(w => w.RequestFromUserId == user.Id || w.RequestToUserId == user.Id)); });

    // As with the suggested activity table above, the match is on the row Id equalling the user
    // Id.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SuggestedActivity.RemoveRange(
        dbContext.SuggestedActivity.Where(w => w.Id == user.Id)); });

    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.SuggestedActivity.RemoveRange(
        dbContext.SuggestedActivity.Where(w => w.Id == user.Id)); });

  }
  /// <summary>
  /// Deletes custom work time settings of a <see cref="ServerUser"/>.
  /// </summary>
  /// <param name="userId">Id of the <see cref="ServerUser"/>.</param>
  /// <param name="cancellationToken">Cancellation token</param>
  async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
  {
    // Collects the user's custom work time settings first, so that TimelineShare rows whose Check
    // equals a setting's Id can be removed before the settings themselves.
    var entities = await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      dbContext.CustomWorkTimeSetting.Where(s => s.UserId == userId));
    // One container call runs per setting; a user with no custom settings skips the loop, and only
    // the final removal runs.
    foreach (var entity in entities)
    {
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Share rows are linked to a setting through their Check column holding that setting's Id.
        dbContext.TimelineShare.RemoveRange(dbContext.TimelineShare.Where(w => w.Check == entity.Id));
      });
    }
    await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
    {
      // The settings are matched again by UserId rather than by the Ids collected above.
      dbContext.CustomWorkTimeSetting.RemoveRange(dbContext.CustomWorkTimeSetting.Where(w => w.UserId == userId));
    });
  }
  
  /// <summary>
  /// Deletes timelines of a <see cref="ServerUser"/>.
  /// </summary>
  /// <param name="userId">Id of the <see cref="ServerUser"/>.</param>
  /// <param name="cancellationToken">Cancellation token</param>
  async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
  {
    // The user's timelines are read first so that rows keyed on each timeline Id can be removed
    // before the timelines go.
    var entities = await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      dbContext.UserTimeline.Where(s => s.UserId == userId));
    // For each timeline, three dependent tables are cleared in separate calls, so a user with two
    // timelines makes six calls here.
    foreach (var entity in entities)
    {
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Cleaning schedule rows share their Id with the timeline they belong to.
        dbContext.TimelineDataCleaningSchedule.RemoveRange(dbContext.TimelineDataCleaningSchedule.Where(w => w.Id == entity.Id));
      });

      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Permission rows point at the timeline through TimelineId.
        dbContext.UserTimelinePermission.RemoveRange(dbContext.UserTimelinePermission.Where(w => w.TimelineId == entity.Id));
      });
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Retention rows are matched, like the cleaning schedule, on their own Id equalling the
        // timeline Id.
        dbContext.TimelineGetOnlyRetentionR.RemoveRange(dbContext.TimelineGetOnlyRetentionR.Where(w => w.Id == entity.Id));
      });
    }
    // Shares are matched on who created them, so this covers every share the user made, not only
    // those tied to the timelines in the loop.
    await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext => {
      dbContext.TimelineShare.RemoveRange(dbContext.TimelineShare.Where(w => w.CreatedByUserId == userId)); });
    // Then the timelines themselves, with their tags.
    await _timelineService.DeleteTimelinesOfUserAsync(userId, cancellationToken);
  }
  /// <summary>
  /// Deactivates a <see cref="ServerUser"/>.
  /// </summary>
  /// <param name="serverUser"><see cref="ServerUser"/> that will be deactivated.</param>
  /// <param name="cancellationToken">Cancellation token</param>
  public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
  {
    // The whole deactivation runs inside one outer data-context call, whose context owns both the
    // loaded user and the transaction.
    return await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
    {
      // FirstAsync tracks the loaded row on the outer context, which is why the password date
      // change made near the end applies to this instance.
      var currentServerUser = await dbContext.ServerUser.FirstAsync(user => user.Id == serverUser.Id, cancellationToken);

      // The transaction is begun on the outer context after the user has been loaded, so an
      // unknown id throws from FirstAsync before anything is opened or removed. It is committed
      // only at the end; if any step between throws, the `await using` disposes it uncommitted and the
      // outer context's work is rolled back.
      await using var trans = await dbContext.Database.BeginTransactionAsync(cancellationToken);
      // The history entry records the user name twice: appended to a fixed sentence in Source and
      // on its own in NewData, with Type "I" and the current UTC time.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.Add(new NewHistoryRecord
        {
          Created = DateTime.UtcNow,
          Source = "User has been deactivated " + serverUser.UserName,
          Type = "I",
          NewData = serverUser.UserName
        });
      });
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Removals begin after the history record and inside the transaction opened above.
        dbContext.CurrentWorkspaceSection.RemoveRange(dbContext.CurrentWorkspaceSection.Where(w => w.UserId == serverUser.Id));
      });

      // Goal changes waiting for the user are removed by UserId.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.GoalIncomingChange.RemoveRange(dbContext.GoalIncomingChange.Where(w => w.UserId == serverUser.Id));
      });
      // This removes the user's membership in groups, keyed on MemberUserId; groups the user owns
      // are handled in RemoveAllUserReferencesAsync.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.UserGroupMembership.RemoveRange(
          dbContext.UserGroupMembership.Where(w => w.MemberUserId == serverUser.Id));
      });

      // Group projects are reached through groups whose owner is this user, using the same Any
      // subquery as in RemoveAllUserReferencesAsync.
      await DependencyInjectionContainer.WithDbAdminDataContextAsync(async dbContext =>
      {
        dbContext.UserGroupProject.RemoveRange(dbContext.UserGroupProject.Where(w => dbContext.UserGroup.Any(g => g.Id == w.ReportUserGroupId && g.UserId == serverUser.Id)));
      });

      // Remote timeline data stored for the user.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.UserTimelineRemoteData.RemoveRange(dbContext.UserTimelineRemoteData.Where(w => w.UserId == serverUser.Id));
      });
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Permission rows that reference the user's timelines are removed before the timeline rows
        // themselves.
        dbContext.UserTimelinePermission.RemoveRange(dbContext.UserTimelinePermission.Where(w => w.UserId == serverUser.Id));
      });
      // The user's timeline rows, after the permissions that point at them.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.UserTimeline.RemoveRange(dbContext.UserTimeline.Where(w => w.UserId == serverUser.Id));
      });
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        dbContext.UserTimelinePermission.RemoveRange(dbContext.UserTimelinePermission.Where(w => w.UserId == serverUser.Id));
      });

      // The broad table-by-table sweep runs only after the timeline and group steps above, and
      // still before the commit.
      await RemoveAllUserReferencesAsync(serverUser , cancellationToken);
      // The cached copy of the user is cleared after the removals are queued and before changes
      // are saved.
      await CachedUserService.ClearUser(serverUser);
      // These two assignments change members of this service, not properties of serverUser or of
      // the loaded row.
      _isEnabled = false;
      _isActive = false;
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext =>
      {
        // Setting the minimum DateTime value changes the tracked entity loaded by FirstAsync; the
        // lambda's own context parameter is not used.
        currentServerUser.PasswordChangedDate = DateTime.MinValue;
      });

      // The pending changes are saved before the commit. A failure here leaves the
      // transaction uncommitted.
      await DependencyInjectionContainer.WithDbDataContextAsync(async dbContext => await dbContext.SaveChangesAsync());

      // Commit is reached only when every step above has completed without throwing.
      await trans.CommitAsync();

      // The ServerUser that was passed in is returned, not the instance loaded above.
      return serverUser;
    });
  }

  /// <summary>
  /// Checks if <see cref="ServerUser"/>s count is below <see cref="IAppSettings.NumberOfUsersLimit"/>.
  /// </summary>
  public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
  {
    // A limit of zero or any negative value means no limit, so the method returns true without
    // counting users.
    if (ServerContext.AppSettings.NumberOfUsersLimit < 1) {
      return true;
    }

    // The active user count is fetched only when a positive limit is configured.
    var activeUsersCount = await ActiveUsersCountAsync(cancellationToken);

    // The comparison is strict: with a limit of 10, nine active users gives true and ten gives
    // false, so no room is left at the limit.
    return activeUsersCount < ServerContext.AppSettings.NumberOfUsersLimit;
  }

  /// <summary>
  /// Gets allowed operations for collection of users for current user.
  /// </summary>
  /// <param name="users">Collection of users.</param>
  /// <param name="currentUserId">
  /// <see cref="ServerUser"/>.<see cref="ServerUser.Id"/> of currently logged in user,
  /// who is requesting allowed operations.
  /// </param>
  /// <param name="cancellationToken">Cancellation token</param>
  public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
    IEnumerable<ServerUser> users,
    int currentUserId,
    CancellationToken cancellationToken = default)
  {
    // Results are keyed by user Id; an empty users sequence returns an empty dictionary.
    var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

    // Users are handled one at a time, each awaited before the next.
    foreach (var user in users)
    {
      // The indexer assignment means a user Id that appears twice does not throw; the later entry
      // replaces the earlier one.
      result[user.Id] = await GetAllowedOperationsAsync(user, currentUserId, cancellationToken);
    }

    return result;
  }

  /// <summary>
  /// Determines is <see cref="ServerUserOperation"/> allowed for the current user.
  /// </summary>
  /// <param name="user">User to test if operation is allowed for it.</param>
  /// <param name="currentUserId">
  /// <see cref="ServerUser"/>.<see cref="ServerUser.Id"/> of currently logged in user,
  /// who is requesting allowed operations.
  /// </param>
  /// <param name="serverUserOperation">Tested <see cref="ServerUserOperation"/>.</param>
  /// <param name="cancellationToken">Cancellation token</param>
  public async Task<bool> CheckAllowedOperationsAsync(
    ServerUser user,
    int currentUserId,
    ServerUserOperation serverUserOperation,
    CancellationToken cancellationToken = default)
  {
    // The full set of allowed operations is built first and then tested for the single operation
    // asked about.
    var allowedOperations = await GetAllowedOperationsAsync(user, currentUserId, cancellationToken);

    return allowedOperations.Contains(serverUserOperation);
  }
}
