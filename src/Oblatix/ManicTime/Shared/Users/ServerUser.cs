namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server: the row of the ServerUser table and the user the services hand around.
/// </summary>
public class ServerUser
{
    public int Id { get; set; }

    public int UserId => Id;

    public string UserType { get; set; } = "ManicTime";

    public string? UserKey { get; set; }

    public string Username { get; set; } = "";

    public string UserName => Username;

    public string? DisplayName { get; set; }

    public string? FullName => DisplayName;

    public string? Name => DisplayName;

    public string? Email { get; set; }

    public string? EmailAddress => Email;

    public string? Password { get; set; }

    public string? Token { get; set; }

    public string? CookieSecret { get; set; }

    public string? LockSecret { get; set; }
}
