/*
 * Holds the dimension id under which an assignment names a user.
 */
namespace Oblatix.ManicTime.Shared.ProductivityAndCategories;

public static class AssignmentsDimensionId
{
    public const string User = "User";
}
