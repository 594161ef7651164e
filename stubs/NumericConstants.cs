using System;

/// <summary>
/// Stand-in for the original's hidden number table, which is not decoded here: every lookup fails.
/// </summary>
internal static class NumericConstants
{
    public static int Get(int id) => throw new NotSupportedException($"Hidden numeric constant {id} is not available.");
}
