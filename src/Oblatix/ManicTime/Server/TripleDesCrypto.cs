/*
 * Encrypts and decrypts strings with Triple DES in CBC mode. It uses a process-wide key and IV
 * that SetKey must set before any other call. The ciphertext is Base64 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Encrypts stored user secrets with the installation's key, which is set at start.
/// </summary>
public static class TripleDesCrypto
{
    private static byte[] _key;
    private static byte[] _iv;

    public static void SetKey(byte[] key, byte[] iv)
    {
        _key = key;
        _iv = iv;
    }

    public static string EncryptString(string value)
    {
        using var tripleDes = Create();
        // EncryptCbc uses PKCS7 padding, so 5 bytes of UTF-8 become 8 bytes, which are 12 Base64
        // characters.
        return Convert.ToBase64String(tripleDes.EncryptCbc(Encoding.UTF8.GetBytes(value), _iv));
    }

    public static string DecryptString(string value)
    {
        using var tripleDes = Create();
        return Encoding.UTF8.GetString(tripleDes.DecryptCbc(Convert.FromBase64String(value), _iv));
    }

    private static TripleDES Create()
    {
        var tripleDes = TripleDES.Create();
        // Without SetKey this throws before any data is processed.
        tripleDes.Key = _key ?? throw new InvalidOperationException("Encryption key is not set");
        return tripleDes;
    }
}
