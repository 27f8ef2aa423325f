/*
 * Derives a 256-bit AES key and a 128-bit IV from a password with PBKDF2 (1000 iterations), then
 * turns strings into Base64 ciphertext and back. Encrypt and Decrypt reuse the values fixed by the
 * constructor, so ciphertext decrypts with an instance built from the same password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalneRa.Tools
{
    public class AesCrypto
    {
        private byte[] key;
        private byte[] iv;
        public AesCrypto(string password)
        {
            using (Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"), 1000))
            {
                // The IV is the next 16 bytes of the same derived stream, so the key must be read
                // first; swapping these two calls changes both values and stored ciphertext no
                // longer decrypts.
                key = pdb.GetBytes(32); // 256 bit
                iv = pdb.GetBytes(16);  // 128 bit
            }
        }

        public string Encrypt(string plainText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    // The inner usings end before this line, so the CryptoStream has already
                    // flushed its final padded block into ms; ToArray still works on the closed
                    // MemoryStream.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public string Decrypt(string cipherText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
