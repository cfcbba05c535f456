using System.Net;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

/// <summary>
/// A valid source address is an IPv4 or IPv6 address, or a network in CIDR form.
/// </summary>
public class WorkplaceRuleIpValidationRequestHandler : IRequestHandler<WorkplaceRuleIpValidationRequest, WorkplaceRuleIpValidationResponse>
{
    public Task<WorkplaceRuleIpValidationResponse> HandleAsync(WorkplaceRuleIpValidationRequest request, CancellationToken cancellationToken)
    {
        var isValid = IPAddress.TryParse(request.IpAddress, out _) || IPNetwork.TryParse(request.IpAddress, out _);
        return Task.FromResult(new WorkplaceRuleIpValidationResponse(isValid));
    }
}
