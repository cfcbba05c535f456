/*
 * Loads the stored assignment list from the global settings, lets the caller remove entries from
 * it in memory, and writes the whole list back on commit. The factory opens a global-scope updater
 * and hands it to the AssignmentUpdater, which owns and disposes it. Nothing is written until
 * CommitAsync runs.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public record AssignmentDimension(string DimensionId, string Id);

/// <summary>An assignment names one item for each of its dimensions (user, team, …).</summary>
public record Assignment(AssignmentDimension[] Dimensions)
{
    public AssignmentDimension? GetDimensionById(string dimensionId) => Dimensions.FirstOrDefault(d => d.DimensionId == dimensionId);
}

/// <summary>Changes the assignments, kept under the global settings' root key "Assignments".</summary>
public class AssignmentUpdaterFactory(GlobalAppSettings globalAppSettings)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var updater = await globalAppSettings.GetUpdaterAsync(SettingsScope.Global, cancellationToken).ConfigureAwait(false);
        // With no stored list the updater starts from an empty one, so deleting and committing
        // work the same either way.
        return new AssignmentUpdater(updater, updater.Get<List<Assignment>>(AssignmentUpdater.RootKey) ?? []);
    }
}

public class AssignmentUpdater(IGlobalAppSettingsUpdater updater, List<Assignment> assignments) : IDisposable
{
    public const string RootKey = "Assignments";

    public void DeleteAll() => assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        updater.Set(RootKey, assignments);
        return updater.CommitAsync(cancellationToken);
    }

    public void Dispose() => updater.Dispose();
}
