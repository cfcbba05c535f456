/*
 * Part of the user service that cleans up Windows-type accounts whose usernames collide regardless
 * of case, and that resets a user's password. For each collision, one account keeps its name and
 * the others are renamed and saved. Both reset paths load the single user matching the given type
 * and key, hash the new password and unprotect the token and cookie secret. They then save the
 * updated user and return the result, or null when no user matches. The checked path also returns
 * null when the reset secret does not match. Each method runs inside a profiler scope that is
 * disposed when it returns.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");
            // Only groups with two or more members are handled, e.g. "Ann" and "ann" form one
            // group of two; the group key takes the spelling of the first user in it.
            foreach (var (username, users) in (await _userDatabase
                                                     .GetAllUsersAsync(cancellationToken)
                                                     .ConfigureAwait(false))
                                                     .Where(u => u.UserType == UserType.Windows)
                                                     .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                                                     .ToDictionary(g => g.Key, g => g.ToArray())
                                                     .Where(kvp => kvp.Value.Length > 1))
            {
                // Choose the "keeper" (login name won't change) - there might/can be multiple accounts with this username
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;

                // The Windows lookup picks the keeper by UserKey; with non-Windows authentication,
                // a null lookup or no matching member, the first user in the group is kept.
                // SingleOrDefault throws if several group members share that key.
                var activeUser = windowsUser != null
                    ? users.SingleOrDefault(u => u.UserKey == windowsUser.UserKey) ?? users[0]
                    : users[0];

                // Rename non-"keepers"
                var suffix = 0;
                foreach (var user in users.Where(u => u != activeUser))
                {
                    // The suffix counter restarts for each group, so renamed users get "_old",
                    // then "_old1", "_old2", each built on that user's own spelling.
                    var newUsername = user.Username + "_old" + (suffix == 0 ? "" : suffix.ToString());

                    await _userDatabase
                        .SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, null), cancellationToken)
                        .ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed " +
                        $"from {user.Username} to {newUsername}.");

                    suffix++;
                }
            }
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");

            // Missing inputs throw instead of returning null, so callers can tell bad requests
            // from a failed secret check.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) 
                || string.IsNullOrEmpty(manicTimeUser.Password) 
                || string.IsNullOrEmpty(manicTimeUser.Token) 
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var user = users.SingleOrDefault();

            // The stored secret is protected and then compared with the supplied value; a missing
            // user, a missing stored secret or a mismatch all return null.
            if (user?.PasswordResetSecret == null || SecretProtector.Protect(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            // The password is stored only as a hash, while token and cookie secret arrive
            // protected and are unprotected before being stored.
            var token = SecretProtector.Unprotect(manicTimeUser.Token);
            var cookieSecret = SecretProtector.Unprotect(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPassword(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

            // Unlike the checked reset, no reset secret is required or compared here.
            if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault throws if the type and key query returns more than one user.
            var user = users.SingleOrDefault();

            if (user == null)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = SecretProtector.Unprotect(manicTimeUser.Token);
            var cookieSecret = SecretProtector.Unprotect(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
