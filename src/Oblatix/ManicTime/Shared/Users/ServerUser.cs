using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server: the row of the ServerUser table and the user the services hand around.
/// The service-level methods (Update, Unlock, Archive, …) leave this instance as it is and return
/// a changed copy.
/// </summary>
public class ServerUser
{
    public int Id { get; set; }

    public int UserId => Id;

    public string UserType { get; set; } = Users.UserType.ManicTime;

    public string? UserKey { get; set; }

    public string Username { get; set; } = "";

    public string UserName => Username;

    public string? DisplayName { get; set; }

    public string? FullName => DisplayName;

    public string? Name => DisplayName;

    public string? Email { get; set; }

    public string? EmailAddress => Email;

    /// <summary>The password hash (for directory users, the directory's hash).</summary>
    public string? Password { get; set; }

    public string? WindowsPasswordHash => Password;

    /// <summary>Directory users are keyed by their security id.</summary>
    public string? WindowsSid => UserType == Users.UserType.Windows ? UserKey : null;

    public string? Token { get; set; }

    public string? CookieSecret { get; set; }

    /// <summary>Set (protected) while the user is locked.</summary>
    public string? LockSecret { get; set; }

    public DateTimeOffset? LockedDate { get; set; }

    public string? PasswordResetSecret { get; set; }

    public DateTime PasswordChangedDate { get; set; }

    public string? MailError { get; set; }

    public DateTimeOffset? MailErrorDate { get; set; }

    public int? PrimaryTeamId { get; set; }

    public string? SupervisedBy { get; set; }

    public bool UpdatePasswordWhichExpired { get; set; }

    public bool HasUpdateFromActiveDirectoryModeForUsername { get; set; }

    public bool HasUpdateFromActiveDirectoryModeForFullName { get; set; }

    public bool HasUpdateFromActiveDirectoryModeForEmailAddress { get; set; }

    public bool HasUpdateFromActiveDirectoryModeForSupervisedByAccountName { get; set; }

    public string? JobTitle { get; set; }

    public string? PhoneNumber { get; set; }

    public string? Address { get; set; }

    public string? PrincipalName { get; set; }

    public LicenceLevel MaxLicenceLevel { get; set; }

    /// <summary>Archived users keep their row but are not active and hold no seat.</summary>
    public bool Archived { get; set; }

    public static ServerUser CreateNew(string userType, string? userKey, string username, string? displayName, string? email,
        string? jobTitle, string? phoneNumber, string? address, string? lockSecret, LicenceLevel maxLicenceLevel, string? principalName) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = email, JobTitle = jobTitle,
            PhoneNumber = phoneNumber, Address = address, LockSecret = lockSecret, MaxLicenceLevel = maxLicenceLevel, PrincipalName = principalName,
        };

    /// <summary>A null e-mail keeps the stored one.</summary>
    public ServerUser Update(string username, string? displayName, string userKey, string? email) =>
        With(u => { u.Username = username; u.DisplayName = displayName; u.UserKey = userKey; u.Email = email ?? Email; });

    /// <summary>A built-in user whose e-mail is also its username (and so its lower-case key).</summary>
    public ServerUser Update(string username, string? displayName, string email) => Update(username, displayName, username.ToLowerInvariant(), email);

    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        With(u => { u.SetPassword(passwordHash, token, cookieSecret); u.PasswordResetSecret = null; });

    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) => With(u => u.SetPassword(passwordHash, token, cookieSecret));

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        With(u => { u.SetPassword(passwordHash, token, cookieSecret); u.LockSecret = null; u.LockedDate = null; });

    public ServerUser SetMailError(string mailError) => With(u => { u.MailError = mailError; u.MailErrorDate = DateTimeOffset.Now; });

    public ServerUser SetDetails(WindowsUserDetails details) => With(u => { u.DisplayName = details.FullName; u.Email = details.EmailAddress; });

    public ServerUser Archive() => With(u => u.Archived = true);

    public override string ToString() => $"{Id} {Username}";

    private void SetPassword(string passwordHash, string token, string cookieSecret)
    {
        Password = passwordHash;
        Token = token;
        CookieSecret = cookieSecret;
        PasswordChangedDate = DateTime.UtcNow;
    }

    private ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}
