using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

/// <summary>
/// Parameters for validating an IP address against source pattern.
/// </summary>
/// <param name="IpAddress">IP address to be validated.</param>
[UiRequest(UiRequestAccess.Public)]
#pragma warning disable VSSpell001
public record WorkplaceRuleIpValidationRequest(string IpAddress) : IRequest<WorkplaceRuleIpValidationResponse>;
