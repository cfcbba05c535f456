/*
 * Deletes all of one user's notifications with a single DELETE statement that bypasses the change
 * tracker.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService(DbDataContext context)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        context.Notification.Where(n => n.UserId == userId).ExecuteDeleteAsync(cancellationToken);
}
