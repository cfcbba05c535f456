/*
 * Decides what the signed-in user may do. The accessor reads the user id claim and checks whether
 * that user belongs to the Administrators server role. It returns either a token holding every
 * operation or the empty NotSet token. AssertAuthorized throws UnauthorizedAccessException, which
 * the middleware in Program answers with 403.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    EditTimelines,
    CreateSetup,
}

/// <summary>
/// What the signed-in user may do.
/// </summary>
public class AuthorizationToken
{
    public const string AdministratorsRole = "Administrators";

    /// <summary>
    /// A shared empty token: IsAuthorized returns false for every operation.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    private readonly IReadOnlySet<Operation> _operations;

    public AuthorizationToken(IReadOnlySet<Operation> operations)
    {
        _operations = operations;
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// Builds the token of the request's user: members of the Administrators role hold every operation.
/// </summary>
public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly DbDataContext _context;
    /// <summary>
    /// Computed on the first read of Token and then reused, so this accessor instance does not see
    /// a later role change.
    /// </summary>
    private AuthorizationToken? _token;

    public AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor, DbDataContext context)
    {
        _httpContextAccessor = httpContextAccessor;
        _context = context;
    }

    public AuthorizationToken Token => _token ??= Create();

    private AuthorizationToken Create()
    {
        // A missing request, an anonymous user or a non-numeric claim all fail the parse and get
        // NotSet; a claim of 12 gives user 12.
        var id = _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!int.TryParse(id, out var userId))
            return AuthorizationToken.NotSet;

        return _context.ServerRoleMember.Any(m => m.UserId == userId && m.RoleName == AuthorizationToken.AdministratorsRole)
            ? new AuthorizationToken(Enum.GetValues<Operation>().ToHashSet())
            : AuthorizationToken.NotSet;
    }
}
