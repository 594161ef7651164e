/*
 * Decodes hex strings into byte arrays. Each nibble's value comes from a character's position in a
 * shared digit table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

internal static class HexDecoder
{
  /// <summary>
  /// Each character maps to its index in HexDigits. A repeated character makes ToDictionary throw,
  /// so the class fails to initialize.
  /// </summary>
  private static readonly Dictionary<char, byte> HexMap =
    Oblatix.ManicTime.Shared.HexOneNibbleClientSettingsGroups.HexDigits
    .Select((c, i) => new { Char = c, Value = (byte)i })
    .ToDictionary(x => x.Char, x => x.Value);

  /// <summary>
  /// Converts each pair of hex characters to one byte, high nibble first.
  /// </summary>
  public static byte[] HexToBytes(string? hexString)
  {
    // Null input yields null rather than an empty array.
    if (hexString == null)
      return null;
    // One byte per two characters: "A1B2" gives 0xA1, 0xB2.
    var bytes = new byte[hexString.Length / 2];
    // An odd-length string loses its last character because Length / 2 rounds down: "A1B" gives
    // only 0xA1.
    for (int i = 0; i < bytes.Length; i++)
      bytes[i] = (byte)(HexCharToByte(hexString[2 * i]) << 4 | HexCharToByte(hexString[2 * i + 1]));

    return bytes;
  }

  private static byte HexCharToByte(char rawChar)
  {
    // The lookup uses the uppercase form, so a character is accepted only if that form is a table
    // key; anything else throws.
    if (!HexMap.TryGetValue(char.ToUpper(rawChar), out var hexByte))
      throw new ArgumentException($"Invalid hex character: '{rawChar}'", nameof(rawChar));
    return hexByte;
  }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
  public class SHA1EncryptionNotSupportedException : Exception
  {
    public SHA1EncryptionNotSupportedException() {}
    public SHA1EncryptionNotSupportedException(string message) : base(message) {}
    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) {}
  }
}
