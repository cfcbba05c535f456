/*
 * Removes all of one user's server-role memberships in one DELETE statement without loading rows;
 * a user with no memberships deletes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRoleDatabase(DbDataContext context)
{
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        context.ServerRoleMember.Where(m => m.UserId == userId).ExecuteDeleteAsync(cancellationToken);
}
