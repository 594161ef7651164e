/*
 * On hosts other than Windows, sets up ASP.NET Core data protection so that each key XML element
 * is stored as an AES-encrypted file in a "server-identification" folder under the data directory.
 * The built-in XML encryptor is turned off, so the only encryption on disk comes from the static
 * cipher, whose key and IV must be set through SetKey and SetIv first. Storing without them throws
 * InvalidOperationException. Reading decrypts every top-level .xml file, logs and skips any that
 * fail, and deletes those that fail decryption or XML parsing.
 */
using System.Xml.Linq;
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal static class DataProtectionSetup
{
    /// <summary>
    /// On Windows nothing is registered here. Otherwise the repository is resolved from the Autofac
    /// container when the key management options are built, so the container must be able to supply
    /// DataProtectionKeyRepository by then.
    /// </summary>
    public static void ConfigureDataProtection(this IServiceCollection services, IContainer container)
    {
        if (!OperatingSystem.IsWindows())
        {
            services.AddDataProtection()
                .AddKeyManagementOptions(c =>
                {
                    // Keys reach the repository as plain XML; StoreElement applies the AES cipher
                    // itself.
                    c.XmlEncryptor = new NullXmlEncryptor();
                    c.XmlRepository = container.Resolve<DataProtectionKeyRepository>();
                });
        }
    }
}

internal static class XmlAesCipher
{
    /// <summary>
    /// Each delegate returns the array passed to the matching setter. Both stay null until set, and
    /// encrypt and decrypt check for that before doing any work.
    /// </summary>
    private static Func<byte[]> _key;
    private static Func<byte[]> _initializationVector;

    internal static void SetKey(byte[] value)
    {
        _key = () => value;
    }

    internal static void SetIv(byte[] value)
    {
        _initializationVector = () => value;
    }

    /// <summary>
    /// The element is serialized through an AES encrypting stream into memory. FlushFinalBlock
    /// writes the padded last block, so the array read afterwards holds the complete ciphertext.
    /// </summary>
    public static byte[] EncryptXml(XElement node)
    {
        byte[] encryptedValue;
        if (_key is not null && _initializationVector is not null)
        {
            using var provider = Aes.Create();
            using var transform = provider.CreateEncryptor(_key(), _initializationVector());
            using var memoryStream = new MemoryStream();
            using (var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
            {
                node.Save(cryptoStream);
                cryptoStream.FlushFinalBlock();
                encryptedValue = memoryStream.ToArray();
                memoryStream.Position = 0;
            }

            return encryptedValue;
        }

        throw new InvalidOperationException("Decryption key or Initialization vector is not set");
    }

    /// <summary>
    /// Ciphertext is written through a decrypting stream into memory. FlushFinalBlock strips the
    /// padding, and the stream is rewound to 0 so XElement.Load parses from the start. A wrong key
    /// or IV, or damaged bytes, usually shows up as CryptographicException or XmlException, and
    /// GetElement deletes the file in those cases.
    /// </summary>
    public static XElement DecryptXml(byte[] value)
    {
        XElement element = null;
        if (_key is not null && _initializationVector is not null)
        {
            using var provider = Aes.Create();
            using var transform = provider.CreateDecryptor(_key(), _initializationVector());
            using var memoryStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
            cryptoStream.Write(value);
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;
            element = XElement.Load(memoryStream);
        }
        else
        {
            throw new InvalidOperationException("Decryption key or Initialization vector is not set");
        }

        return element;
    }
}

internal class DataProtectionKeyRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _snapshot;
    private readonly ILogger _logger;

    public DataProtectionKeyRepository(IGlobalAppSettingsSnapshot snapshot, ILoggerFactory loggerFactory)
    {
        _snapshot = snapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    /// <summary>
    /// A missing directory gives an empty array. Files that cannot be read come back as null and
    /// are filtered out, so one bad file does not block the others.
    /// </summary>
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = GetDirInfo();
        if (dir.Exists)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                .Select(GetElement)
                .Where(a => a is not null)
                .ToArray();
        }

        return Array.Empty<XElement>();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only ASCII letters, digits, '-' and '_' pass. A name like "key-" followed by a
        // hyphenated GUID is accepted, while "../x" or "a.b" is rejected, so the file cannot land
        // outside the directory.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(IsSafeFileNameCharacter))
        {
            throw new InvalidOperationException("Unsafe file name (" + friendlyName + ")");
        }

        var dir = GetDirInfo();
        var filePath = Path.Combine(dir.FullName, friendlyName + ".xml");
        if (!dir.Exists)
        {
            dir.Create();
        }

        _logger.LogInformation("Server ID " + friendlyName + " rotated. Old file path: " + filePath);
        // Any existing file with the same name is overwritten.
        File.WriteAllBytes(filePath, XmlAesCipher.EncryptXml(element));
    }

    private static bool IsSafeFileNameCharacter(char c) =>
        ((c >= 'a' && c <= 'z') ||
         (c >= 'A' && c <= 'Z') ||
         (c >= '0' && c <= '9') ||
         c == '-' || c == '_');

    private XElement GetElement(FileSystemInfo fileInfo) => GetElement(fileInfo.FullName);

    /// <summary>
    /// Every exception is caught here, so callers only ever see null for a file that cannot be
    /// read.
    /// </summary>
    private XElement GetElement(string filePath)
    {
        XElement element = null;
        try
        {
            var bytes = File.ReadAllBytes(filePath);
            element = XmlAesCipher.DecryptXml(bytes);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to read server token from the path {path}", filePath);
            element = null;
            // Only decrypt or parse failures delete the file. I/O errors, or a key that has not
            // been set, leave it on disk to be tried again on the next read.
            if (e is CryptographicException or System.Xml.XmlException)
            {
                File.Delete(filePath);
            }
        }

        return element;
    }

    /// <summary>
    /// A new DirectoryInfo is built on each call, so Exists reflects the disk at that moment.
    /// </summary>
    private DirectoryInfo GetDirInfo()
        => new(Path.Combine(_snapshot.DataDir(), "server-identification"));
}
