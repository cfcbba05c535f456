/*
 * Refreshes a stored user's username, display name and email from the matching Windows account
 * when the global authentication type is "Windows", and saves the user only if any of these
 * differ.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
        // Any other authentication type yields null, so the method returns without touching the
        // user.
        WindowsUser? windowsUser = _globalAppSettings.GetSnapshot(null, false).AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null; // when using AD, we still use UserKey as security ID
        if (windowsUser == null)
        {
            return;
        }

        // The lookup is limited to 30 seconds and may give null; then only a username difference
        // can cause a save.
        var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

        // A null Name or Email in the details never counts as a change.
        if ((userDetails != null && userDetails.Name != null && user.DisplayName != userDetails.Name) ||
            user.Username != windowsUser.Username ||
            (userDetails != null && userDetails.Email != null && user.Email != userDetails.Email))
        {
            await _userDatabase.SaveAsync(
                user.Update(
                    username: windowsUser.Username,
                    displayName: userDetails?.Name ?? user.DisplayName,
                    userKey: user.UserKey!,
                    email: userDetails?.Email ?? user.Email
                ), cancellationToken).ConfigureAwait(false);
        }
    }
}
