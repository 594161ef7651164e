using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create(); 

        /// <summary>
        /// Returns the Base64 form of the key's UTF-8 hash, the same for equal keys.
        /// </summary>
        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(HashAlgorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
