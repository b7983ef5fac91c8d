using System;
using System.Security.Cryptography;
using System.Text;

namespace TorneTor.Utils
{
    /// <summary>
    /// Encrypts secrets for the current Windows user (DPAPI), so only that user on this machine
    /// can read them back. Unprotect throws CryptographicException when the key does not fit.
    /// </summary>
    public static class DataProtectionUtils
    {
        /// <summary>
        /// The protected string is Base64 text of the encrypted UTF-8 bytes.
        /// </summary>
        public static string Protect(string value)
        {
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value)));
        }

        public static string Unprotect(string value)
        {
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(value)));
        }

        public static byte[] Protect(byte[] value)
        {
            return ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
        }

        public static byte[] Unprotect(byte[] value)
        {
            return ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser);
        }
    }
}
