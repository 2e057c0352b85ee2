using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LicenseUtilities
{
    /// <summary>
    /// Authenticated encryption of text under a password. Two random salts derive the AES key and
    /// the HMAC key from the password (PBKDF2). The result is the base64 text of
    /// cryptSalt | authSalt | IV | AES-CBC cipher text | HMAC-SHA256 over everything before it.
    /// </summary>
    public static class AES_HMAC
    {
        private const int SaltLength = 16;
        private const int IvLength = 16;
        private const int KeyLength = 32;
        private const int TagLength = 32;
        private const int Iterations = 10000;
        private const int HeaderLength = 2 * SaltLength + IvLength;

        public static string SimpleEncryptWithPassword(string secretMessage, string password)
        {
            var cryptSalt = RandomNumberGenerator.GetBytes(SaltLength);
            var authSalt = RandomNumberGenerator.GetBytes(SaltLength);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(password, cryptSalt);
                var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(secretMessage), aes.IV);
                var body = cryptSalt.Concat(authSalt).Concat(aes.IV).Concat(cipherText).ToArray();
                var tag = HMACSHA256.HashData(DeriveKey(password, authSalt), body);
                return Convert.ToBase64String(body.Concat(tag).ToArray());
            }
        }

        /// <summary>
        /// Returns null when the text was altered or encrypted under another password.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password)
        {
            var message = Convert.FromBase64String(encryptedMessage);
            if (message.Length < HeaderLength + TagLength)
            {
                return null;
            }
            var body = message[..^TagLength];
            var authKey = DeriveKey(password, message[SaltLength..(2 * SaltLength)]);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(authKey, body), message[^TagLength..]))
            {
                return null;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(password, message[..SaltLength]);
                return Encoding.UTF8.GetString(aes.DecryptCbc(body[HeaderLength..], body[(2 * SaltLength)..HeaderLength]));
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeyLength);
        }
    }
}
