/*
 * Changes the case of only the first character, or compares strings ordinally ignoring case.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// "UserName" becomes "userName", and null or empty input is returned unchanged.
    /// </summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToPascalCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public static bool EqualsIgnoringCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
