/*
 * Dispatches UI requests by type name. A static map of every type in this assembly that implements
 * IRequest<T>, keyed by short name, is built once. Send looks up the name, enforces access,
 * deserializes the JSON body into that type and passes it to the mediator.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers;

/// <summary>
/// Takes a UI request by its type name with a JSON body, checks its access and answers its handler's response.
/// </summary>
[Route("ui-api/request")]
public class UiRequestController : Controller
{
    /// <summary>
    /// ToDictionary throws during type initialization if two request types share a short name.
    /// </summary>
    private static readonly Dictionary<string, Type> RequestTypes = typeof(UiRequestController).Assembly.GetTypes()
        .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)))
        .ToDictionary(t => t.Name);

    private readonly RequestMediator _mediator;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public UiRequestController(RequestMediator mediator, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _mediator = mediator;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpPost]
    [Route("{name}")]
    public async Task<IActionResult> Send(string name, [FromBody] JObject body, CancellationToken cancellationToken)
    {
        if (!RequestTypes.TryGetValue(name, out var type))
            return NotFound();

        // Only requests marked Public skip these checks, and a missing attribute counts as not
        // public. Other requests need a signed-in user with EditSettings, which only
        // administrators hold; a refusal throws and the middleware answers 403.
        if (type.GetCustomAttribute<UiRequestAttribute>()?.Access != UiRequestAccess.Public)
        {
            if (User.Identity?.IsAuthenticated != true)
                return Unauthorized();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        }

        // The dynamic cast selects the SendAsync overload from the body's runtime type.
        object response = await _mediator.SendAsync((dynamic)body.ToObject(type), cancellationToken);
        return Ok(response);
    }
}
