/*
 * Deletes leave data: LeaveService removes a user's leave requests, and LeaveTypeDatabase removes
 * all leave types.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveType : Row;

/// <summary>Leave requests (the LeaveRequest table).</summary>
public class LeaveService(DbDataContext context)
{
    /// <summary>Removes the requests the user sent, received or was merged into.</summary>
    public Task RemoveUserReferencesAsync(int userId, CancellationToken cancellationToken) =>
        context.LeaveRequest.Where(r => r.AbsenceRequestFromUserId == userId || r.AbsenceRequestToUserId == userId || r.AbsenceRequestMergeUserId == userId)
            .ExecuteDeleteAsync(cancellationToken);

    /// <summary>
    /// RemoveUserReferencesAsync matches the three absence columns, while this method matches only
    /// UserId. Both delete in the database at once through ExecuteDeleteAsync, with no SaveChanges
    /// call.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        context.LeaveRequest.Where(r => r.UserId == userId).ExecuteDeleteAsync(cancellationToken);
}

public class LeaveTypeDatabase(DbDataContext context)
{
    /// <summary>
    /// Deletes every LeaveType row, with no filter.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => context.LeaveType.ExecuteDeleteAsync(cancellationToken);
}
