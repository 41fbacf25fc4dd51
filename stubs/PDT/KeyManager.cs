// Replaces the maker's key manager (PDT.BL.AXS.Managers.KeyManager), which can't be had: AES-GCM with a key
// configured outside the code, in the environment variable SYNORA_CRYPTO_KEY (any text; its SHA-256 is the key).
// Stored form: Base64 of nonce (12 bytes) + tag (16 bytes) + cipher text.
using System;
using System.Security.Cryptography;
using System.Text;

namespace PDT.BL.AXS.Managers
{
    public static class KeyManager
    {
        public static class CryptographicUtility
        {
            static byte[] Key()
            {
                var configured = Environment.GetEnvironmentVariable("SYNORA_CRYPTO_KEY");
                if (string.IsNullOrEmpty(configured))
                    throw new InvalidOperationException("SYNORA_CRYPTO_KEY is not set");
                return SHA256.HashData(Encoding.UTF8.GetBytes(configured));
            }

            public static string Encrypt(string text)
            {
                var plain = Encoding.UTF8.GetBytes(text ?? "");
                var data = new byte[28 + plain.Length];
                RandomNumberGenerator.Fill(data.AsSpan(0, 12));
                using (var aes = new AesGcm(Key(), 16))
                    aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
                return Convert.ToBase64String(data);
            }

            /// <summary>The plain text; "" for text that does not decrypt with the configured key (or with none).</summary>
            public static string Decrypt(string text)
            {
                try
                {
                    var data = Convert.FromBase64String(text ?? "");
                    if (data.Length < 28)
                        return "";
                    var plain = new byte[data.Length - 28];
                    using (var aes = new AesGcm(Key(), 16))
                        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (Exception e) when (e is FormatException || e is CryptographicException || e is InvalidOperationException)
                {
                    return "";
                }
            }
        }
    }
}
