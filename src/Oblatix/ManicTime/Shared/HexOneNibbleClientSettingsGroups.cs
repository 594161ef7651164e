namespace Oblatix.ManicTime.Shared;

public static class HexOneNibbleClientSettingsGroups
{
    /// <summary>
    /// The hex digits, each at the index of its nibble value.
    /// </summary>
    public const string HexDigits = "0123456789ABCDEF";
}
