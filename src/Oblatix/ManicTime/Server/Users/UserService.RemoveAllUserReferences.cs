/*
 * Removes every stored reference to a user, then the user record itself. The first steps run
 * inside a user context scope built for that user, so the called services work as that user; later
 * steps pass the user id explicitly. Steps run one after another, so if one throws, the rest,
 * including the user deletion, are skipped. Multitenancy decides whether assignments are cleared
 * tenant-wide or only for this user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.OwnedInstances;
using Oblatix.ManicTime.Server.Extensions;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using var profileScope = Profiler.Task("UserService.RemoveAllUserReferences");
            using (var userContextScope = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                // Annual leaves are loaded in full and filtered here by owner; for example, if 3
                // of 10 entries belong to the user, three separate deletes follow.
                var allAnnualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                var annualLeavesToDelete = allAnnualLeaves.Where(al => al.User.Id == user.UserId).ToArray();
                foreach (var annualLeave in annualLeavesToDelete)
                {
                    // Because CancellationToken.None is passed, the caller's token does not cancel
                    // these deletes.
                    await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                if (_multitenancySettings.Enabled)
                {
                    // These calls take no user id, so with multitenancy enabled, leave types, tag
                    // combination lists and all assignments are cleared for the whole tenant
                    // rather than for this user.
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Only teams that contain the user are saved again, with that member removed.
                if (team.Members.Any(m => m.UserId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            using (var appSettings = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Every root key under the user's own settings scope is deleted, and the commit
                // below writes the changes.
                foreach (var rootKey in appSettings.GetAllRootKeys())
                {
                    appSettings.Delete(rootKey);
                }

                appSettings.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                await appSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!_multitenancySettings.Enabled)
            {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                // Without multitenancy, only assignments whose User dimension id equals the user
                // id are removed; an assignment with no User dimension yields null and is kept.
                assignmentUpdater.DeleteRange(x => x.GetDimensionById(AssignmentsDimensionId.User)?.Id == user.UserId.ToString());
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user record goes last, so it is removed only after every step above has
            // succeeded.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
