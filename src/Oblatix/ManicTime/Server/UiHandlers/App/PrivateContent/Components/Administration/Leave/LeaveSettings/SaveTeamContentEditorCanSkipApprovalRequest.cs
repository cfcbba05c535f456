using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveSettings;

/// <summary>
/// Request to save permission for team content editors to skip approval
/// </summary>
/// <param name="Enabled">Whether team content editors can skip approval</param>
[UiRequest(UiRequestAccess.Admin)]
public record SaveTeamContentEditorCanSkipApprovalRequest(bool Enabled) : IRequest<Unit>;
