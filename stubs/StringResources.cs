using System;

/// <summary>
/// Stand-in for the original's hidden string table, which is not decoded here: every lookup fails.
/// </summary>
internal static class StringResources
{
    public static string Get(int id) => throw new NotSupportedException($"Hidden string resource {id} is not available.");
}
