using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Builds a settings entry's data from its name and priority and signs it with the entry's key.
/// </summary>
internal static class LazyLoader
{
    public static void Load(SettingsEntry entry)
    {
        var data = Encoding.UTF8.GetBytes(entry.Name + "\n" + entry.Priority);
        entry.Data = data;
        entry.Checksum = entry.KeyProvider.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
