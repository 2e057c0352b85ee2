using System;
using System.Text;

namespace LicenseUtilities
{
    /// <summary>
    /// Reads license packages sent as hex text of the package's AES_HMAC encryption.
    /// </summary>
    public static class HexEncoder
    {
        // The password that license packages are encrypted under.
        internal static readonly string PackagePassword = "PLACEHOLDER_PACKAGE_PASSWORD";

        /// <summary>
        /// Returns the package's plain text, or null when it does not decrypt.
        /// </summary>
        public static string DecryptAndDecode(string text)
        {
            var encryptedPackage = Encoding.UTF8.GetString(Convert.FromHexString(text));
            return AES_HMAC.SimpleDecryptWithPassword(encryptedPackage, PackagePassword);
        }
    }
}
