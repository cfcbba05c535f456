/*
 * Deletes a user's folder, Screenshots/<userId> under the data directory, with all its contents. A
 * missing folder is skipped, and the deletion runs synchronously before the completed task is
 * returned.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    /// <summary>Deletes the user's folder under the data directory's Screenshots folder.</summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(globalAppSettings.DataDir, "Screenshots", userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
