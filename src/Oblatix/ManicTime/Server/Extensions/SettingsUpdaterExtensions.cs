/*
 * Removes a user's e-mail report entries from the app settings through the updater, then logs how
 * many were removed.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Extensions;

public static class SettingsUpdaterExtensions
{
    /// <summary>Deletes the e-mail report entries ("EmailReport…" root keys) left in a user's settings.</summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        // The keys are copied to an array before any Delete, so the loop works on a fixed list;
        // the prefix match is case-sensitive.
        var keys = updater.GetAllRootKeys().Where(k => k.StartsWith("EmailReport", StringComparison.Ordinal)).ToArray();
        foreach (var key in keys)
            updater.Delete(key);
        logger.LogInformation("Removed {count} e-mail report entries of user {userId} at {time}.", keys.Length, userId, timeProvider.GetUtcNow());
    }
}
