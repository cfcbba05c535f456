/*
 * Argument guards that throw ArgumentNullException named after the caller's argument text, which
 * the compiler fills in through CallerArgumentExpression.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Server;

public static class ArgumentChecks
{
    public static void NotNull(object? value, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (value is null)
            throw new ArgumentNullException(name);
    }

    /// <summary>
    /// A required value must not be null.
    /// </summary>
    public static void Check(object? value, bool required, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        // When required is false, a null value passes unchecked.
        if (required)
            NotNull(value, name);
    }
}
