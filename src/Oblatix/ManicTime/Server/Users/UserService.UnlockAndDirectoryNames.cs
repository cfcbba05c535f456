/*
 * Records a mail error on a stored user, unlocks a locked user after checking its lock secret, and
 * refreshes Active Directory users' details. Each operation loads the user through _userDatabase,
 * applies a ServerUser method that returns the updated user, and saves that returned value, all
 * inside a Profiler.Task scope. UpdateNamesFromActiveDirectory passes the given users one at a
 * time to the private per-user update, awaiting each before the next, so saves happen in sequence.
 */
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Task = System.Threading.Tasks.Task;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task SetMailErrorAsync(int userId,string mailError,CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync"))
            {
                // SingleOrDefault yields null when no user matches, which is handled below; more
                // than one match throws.
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if(user == null)
                {
                    throw new ArgumentException($"User with id {userId} could not be found.");
                }

                if(user.UserType != "ManicTime")
                {
                    throw new InvalidOperationException("Invalid user type");
                }
                // Only users that still carry a LockSecret, the value UnlockUserAsync compares
                // against, can have a mail error recorded.
                if(string.IsNullOrEmpty(user.LockSecret))
                {
                    throw new InvalidOperationException("Invalid user active status.");
                }

                user = user.SetMailError(mailError);
                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UnlockUserAsync"))
            {
                // The cast throws InvalidCastException when the source is not a ManicTimeUser.
                var mtUser = (ManicTimeUser) user;
                if (string.IsNullOrEmpty(mtUser.LockSecret) || string.IsNullOrEmpty(mtUser.Password) || string.IsNullOrEmpty(mtUser.Token) || string.IsNullOrEmpty(mtUser.CookieSecret))
                {
                    throw new ArgumentException("UnlockUser arguments are missing.");
                }

                // This lookup ignores the caller's token; only the save below can be cancelled.
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), CancellationToken.None).ConfigureAwait(false);

                var serverUser = users.SingleOrDefault();
                // A missing user, a user with no stored lock secret, or a mismatch after
                // unprotecting the stored secret returns null instead of throwing, so callers must
                // check the result.
                if ((serverUser == null) || (serverUser.LockSecret == null) || (SecretProtector.Unprotect(serverUser.LockSecret) != mtUser.LockSecret))
                {
                    return null;
                }

                // The password goes through the password hasher, while the token and cookie secret
                // are stored as MD5 hashes from SecretProtector.
                var mtPassword = _passwordHasher.HashPassword(mtUser.Password);
                var mtToken = SecretProtector.GetMD5Hash(mtUser.Token);
                var mtCookieSecret = SecretProtector.GetMD5Hash(mtUser.CookieSecret);

                serverUser = serverUser.Unlock(mtPassword, mtToken, mtCookieSecret);

                // The caller receives the user returned by the save.
                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
                return serverUser;
            }
        }

        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
            {
                foreach (var user in users)
                {
                    await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateUserDetailsFromActiveDirectoryAsync", $"User {user}"))
            {
                // With several ActiveDirectoryAuthentication instances registered, SingleOrDefault
                // throws; with none, reading AuthenticationName below throws.
                var adAuthentication = _userAuthentications.OfType<ActiveDirectoryAuthentication>().SingleOrDefault();

                // Users of any other authentication type are left unchanged.
                if (user.UserType != adAuthentication!.AuthenticationName)
                {
                    return;
                }

                // Single requires the directory authentication to have exactly one domain
                // configured.
                var domainName = adAuthentication.Domains.Single();
                var windowsUser = new WindowsUser(domainName, user.UserKey!, true);
                var userDetails = await windowsUser.GetUserDetailsAsync();
                // No details found means nothing is saved for this user.
                if (userDetails == null)
                {
                    return;
                }

                user = user.SetDetails(userDetails);
                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
