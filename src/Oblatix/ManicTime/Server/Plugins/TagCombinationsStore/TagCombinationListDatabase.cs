/*
 * Deletes tag combination lists directly in the database, without loading rows or using the change
 * tracker. It can delete one user's lists or every list in the table.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase(DbDataContext context)
{
    public Task RemoveUserReferenceAsync(int userId, CancellationToken cancellationToken) =>
        context.TagCombinationList.Where(l => l.UserId == userId).ExecuteDeleteAsync(cancellationToken);

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => context.TagCombinationList.ExecuteDeleteAsync(cancellationToken);
}
