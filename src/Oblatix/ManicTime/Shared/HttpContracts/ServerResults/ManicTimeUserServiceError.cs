/*
 * The errors of a user lookup: no match, or several matches.
 */
namespace Oblatix.ManicTime.Shared.HttpContracts.ServerResults;

public enum ManicTimeUserServiceError
{
    UserNotFound,
    MultipleMatchingUsers,
}
