namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

/// <summary>
/// Whether the IP address of the request is a valid source address.
/// </summary>
public record WorkplaceRuleIpValidationResponse(bool IsValid);
