// Stand-in for EncryptionUtils.EncryptionHelper, which decrypts the passwords stored encrypted in
// configuration files. Scheme: base64 of a 16-byte IV followed by the AES-256-CBC (PKCS7)
// ciphertext of the UTF-8 password; the key is the SHA-256 of the PASSWORD_ENCRYPTION_KEY setting.
using System;
using System.Security.Cryptography;
using System.Text;

namespace EncryptionUtils
{
    public static class EncryptionHelper
    {
        public static string DecryptPassword(string encryptedPassword)
        {
            string secret = Environment.GetEnvironmentVariable("PASSWORD_ENCRYPTION_KEY");
            if (string.IsNullOrEmpty(secret))
            {
                throw new InvalidOperationException("PASSWORD_ENCRYPTION_KEY is not set.");
            }
            byte[] data = Convert.FromBase64String(encryptedPassword);
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
                byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
