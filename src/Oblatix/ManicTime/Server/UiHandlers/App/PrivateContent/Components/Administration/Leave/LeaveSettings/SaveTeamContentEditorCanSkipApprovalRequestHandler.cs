/*
 * Stores the leave setting that lets team content editors skip approval. It is saved as a
 * LeaveSettingsDocument under the LeaveSettings key of the global settings file.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveSettings;

/// <summary>
/// The leave settings, kept in the global settings under <see cref="RootKey"/>.
/// </summary>
public record LeaveSettingsDocument(bool TeamContentEditorCanSkipApproval)
{
    public const string RootKey = "LeaveSettings";
}

public class SaveTeamContentEditorCanSkipApprovalRequestHandler : IRequestHandler<SaveTeamContentEditorCanSkipApprovalRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;

    public SaveTeamContentEditorCanSkipApprovalRequestHandler(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> HandleAsync(SaveTeamContentEditorCanSkipApprovalRequest request, CancellationToken cancellationToken)
    {
        // Leaving the using block disposes the updater, which releases the process-wide settings
        // lock. The wait for that lock takes no cancellation token, so the request's token cannot
        // cancel it.
        using (IGlobalAppSettingsUpdater settings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
        {
            // Replaces whatever was stored under the key with a document holding only the new
            // flag.
            settings.Set(LeaveSettingsDocument.RootKey, new LeaveSettingsDocument(request.Enabled));
            await settings.CommitAsync(cancellationToken);
        }

        return new Unit();
    }
}
