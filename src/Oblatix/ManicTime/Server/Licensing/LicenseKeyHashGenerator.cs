/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the 16-byte digest as 24 Base64
 * characters.
 */
using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
