/*
 * Sets up sign-in for users kept in the server's own database. The Autofac module registers the
 * password hasher, user database and token accessor. AddCookieAuthentication makes the cookie
 * scheme the default. CreateAdministratorAsync seeds a first administrator. LoginController checks
 * a posted name and password against that database and issues the cookie. The administrator's
 * password is hashed by the same PasswordHasher that LoginController later verifies it with.
 */
using System.Security.Claims;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in with the users of the server's own database, kept in an authentication cookie.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    /// <summary>
    /// PasswordHasher is one shared instance, while the user database and token accessor get one
    /// instance per lifetime scope.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().InstancePerLifetimeScope();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
    }

    public static void AddCookieAuthentication(IServiceCollection services)
    {
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o =>
            {
                // The API answers with status codes instead of redirecting to a page.
                o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
                o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
            });
    }

    /// <summary>
    /// Creates the administrator from the settings when the user database is empty.
    /// </summary>
    public static async Task CreateAdministratorAsync(ILifetimeScope scope, IConfiguration configuration)
    {
        var context = scope.Resolve<DbDataContext>();
        // Any existing user, of any type, stops the seeding, so the administrator is only made
        // while the user table is empty.
        if (context.ServerUser.Any())
            return;

        // Username and password fall back to admin when the settings are absent. The key is the
        // lowercased name, which matches the lowercased lookup at login. The name also fills the
        // display name and e-mail.
        var username = configuration["Administrator:Username"] ?? "admin";
        var user = new ServerUser
        {
            UserType = AuthenticationType.ManicTime,
            UserKey = username.ToLower(),
            Username = username,
            DisplayName = username,
            Email = username,
            Password = scope.Resolve<PasswordHasher>().HashPassword(configuration["Administrator:Password"] ?? "admin"),
        };
        // The role row takes user.Id as it stands after SaveAsync, so the user is saved before the
        // role member is added.
        await scope.Resolve<IUserDatabase>().SaveAsync(user, CancellationToken.None);
        context.ServerRoleMember.Add(new ServerRoleMember { RoleName = AuthorizationToken.AdministratorsRole, UserId = user.Id });
        await context.SaveChangesAsync();
    }
}

public record LoginViewModel(string Username, string Password);

[Route("ui-api/login")]
public class LoginController : Controller
{
    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;

    public LoginController(IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
        _userDatabase = userDatabase;
        _passwordHasher = passwordHasher;
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromBody] LoginViewModel login, CancellationToken cancellationToken)
    {
        // The lookup is by ManicTime user type and lowercased key, so usernames match without
        // regard to case. A null username is treated as empty rather than throwing.
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(AuthenticationType.ManicTime, (login.Username ?? "").ToLower()), cancellationToken);
        // SingleOrDefault gives null when nothing matches, and the check below turns that into
        // 401; two matching users would make it throw.
        var user = users.SingleOrDefault();
        // A locked user, or one without a password, cannot sign in.
        if (user?.Password == null || user.LockSecret != null || !_passwordHasher.VerifyPassword(user.Password, login.Password ?? ""))
            return Unauthorized();

        // The cookie carries the user's Id as NameIdentifier and the username as Name.
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
        return Ok();
    }
}
