using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Decrypts passwords that the admin GUI sends as Base64 AES cipher text; other text is taken as the plain password.
    /// </summary>
    public static class EncryptionHelper
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SolreZo.WindowsGateway");
        private const string Passphrase = "WindowsGatewayAdmin";

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            try
            {
                using (var keyDerivation = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
                using (var aes = Aes.Create())
                {
                    aes.Key = keyDerivation.GetBytes(32);
                    aes.IV = keyDerivation.GetBytes(16);
                    using (var decryptor = aes.CreateDecryptor())
                    using (var stream = new MemoryStream(Convert.FromBase64String(cipherText)))
                    using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                // a password the client sent in plain text (the configuration's device settings hold it so as well)
                return cipherText;
            }
        }
    }
}
