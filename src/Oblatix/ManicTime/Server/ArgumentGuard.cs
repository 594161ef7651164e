/*
 * Throws ArgumentNullException for a null argument, naming it by the caller's own argument
 * expression.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Server;

public static class ArgumentGuard
{
    public static void NotNull(object value, [CallerArgumentExpression(nameof(value))] string name = null)
    {
        ArgumentNullException.ThrowIfNull(value, name);
    }
}
