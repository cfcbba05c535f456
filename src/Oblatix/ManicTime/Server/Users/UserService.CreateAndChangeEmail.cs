/*
 * Changes a stored user's email, answers whether the current user may perform one operation on
 * another user, and creates new ManicTime users. Email changes and creation build a ServerUser,
 * reassign it through its update methods, and save it through the user database. The permission
 * check and creation both call IsUserCountBelowLicenseLimitAsync; creation archives the new user
 * when that check returns false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.Util;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(
        int userId, 
        string email, 
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");

        // SingleOrDefault throws if the query returns more than one user, and yields null when
        // none match.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

        ServerUser storedUser = users.SingleOrDefault();
        if (storedUser == null)
            throw new NotFoundException($"User with id {userId} could not be found.");

        // For ManicTime users, the new email goes in both the first and third arguments, and the
        // current name is kept. Windows users keep their username, display name and key, and only
        // the email changes. Any other user type throws UserNotFoundException.
        storedUser = storedUser.UserType switch
        {
            "ManicTime" => storedUser.Update(email, storedUser.Name, email),
            "Windows" => storedUser.Update(
                storedUser.Username, storedUser.DisplayName, storedUser.UserKey, email),
            _ => throw new UserNotFoundException(),
        };

        // Only users with a password get new values here: the existing password is passed back
        // unchanged, together with two freshly generated tokens, each SHA-512 hashed.
        if (storedUser.Password != null)
        {
            storedUser = storedUser.ResetPasswordHard(
                storedUser.Password,
                _tokenGenerator.Generate().Sha512(),
                _tokenGenerator.Generate().Sha512());
        }

        // The save uses CancellationToken.None, so once the lookup has succeeded, the caller's
        // token can no longer stop the write.
        await _userDatabase.SaveAsync(storedUser, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", storedUser.UserId, storedUser.UserKey, storedUser.Username);
    }

    public async Task<bool> MayThisUserPerformServerUserOperationsAsync(
        int currentUserId,
        ServerUser user,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken)
    {
        var globalSettings = _globalAppSettings.GetSnapshot();
        // The licence-limit result is passed to the per-user builder as its third argument.
        var countTowardsLicenceCount
            = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var operationsBuilder
            = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(globalSettings.AuthenticationType(), currentUserId, countTowardsLicenceCount));

        // Builds the full set of operations allowed on the user, then tests whether the requested
        // one is in that set.
        return operationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(
        IUserSource manicTimeUser, 
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.CreateUserAsync");

        // A source that is not a ManicTimeUser makes this cast throw InvalidCastException.
        var concreteManicTimeUser = (ManicTimeUser)manicTimeUser;
        if (string.IsNullOrEmpty(concreteManicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(concreteManicTimeUser.Username) ||
            !concreteManicTimeUser.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // Only the protected lock secret is stored (UnlockUserAsync unprotects it); email, job
        // title, phone and address start unset.
        var serverUser = ServerUser.CreateNew(
            userType: "ManicTime",
            userKey: concreteManicTimeUser.UserKey,
            username: concreteManicTimeUser.Username,
            displayName: concreteManicTimeUser.DisplayName,
            email: default,
            jobTitle: default,
            phoneNumber: default,
            address: default, 
            lockSecret: SecretProtector.Protect(concreteManicTimeUser.LockSecret),
            maxLicenceLevel: LicenceLevel.Full,
            principalName: default);

        // A false result means the licence limit has been reached, so the user is archived before
        // it is saved.
        var canSkipVerification = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        if (!canSkipVerification)
        {
            serverUser = serverUser.Archive();
        }

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }
}
