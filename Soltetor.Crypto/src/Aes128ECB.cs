/*
 * Encrypts and decrypts text with AES in ECB mode and no padding, turning UTF-8 strings into raw
 * cipher bytes and back. Each call builds its own AES instance from a string key, so calls share
 * no state, and bytes from EncryptBlock decrypt with either DecryptBlock given the same key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Soltetor.Crypto
{
    public static class Aes128ECB
    {
        public static byte[] EncryptBlock(string plainText, string key)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // With no padding each 16-byte block becomes one 16-byte block, so output matches
            // input size; the input must be a multiple of 16 bytes, e.g. 32 in, 32 out.
            var encryptedBytes = new byte[plainBytes.Length];

            using (var aes = new AesManaged())
            {
                aes.Mode = CipherMode.ECB;
                aes.BlockSize = 16*8;
                aes.KeySize = 16*8;
                aes.Padding = PaddingMode.None;
                // The key string's UTF-8 bytes are the key, e.g. 16 ASCII characters give 128
                // bits.
                aes.Key = Encoding.UTF8.GetBytes(key);

                // ECB uses no IV, so aes.IV has no effect here.
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                encryptor.TransformBlock(plainBytes, 0, plainBytes.Length, encryptedBytes, 0);
            }

            return encryptedBytes;
        }

        public static string DecryptBlock(byte[] encryptedData, string key)
        {
            var decryptedBytes = new byte[encryptedData.Length];
            using (var aes = new AesManaged())
            {
                aes.Mode = CipherMode.ECB;
                aes.BlockSize = 16*8;
                aes.KeySize = 16*8;
                aes.Padding = PaddingMode.None;
                aes.Key = Encoding.UTF8.GetBytes(key);

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                decryptor.TransformBlock(encryptedData, 0, encryptedData.Length, decryptedBytes, 0);
            }

            return Encoding.UTF8.GetString(decryptedBytes);
        }

        public static string DecryptBlock(byte[] encryptedData, int length, string key)
        {
            // Only the first length bytes are decrypted, so encryptedData may be a longer buffer.
            var decryptedBytes = new byte[length];
            using (var aes = new AesManaged())
            {
                aes.Mode = CipherMode.ECB;
                aes.BlockSize = 16*8;
                aes.KeySize = 16*8;
                aes.Padding = PaddingMode.None;
                aes.Key = Encoding.UTF8.GetBytes(key);

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                decryptor.TransformBlock(encryptedData, 0, length, decryptedBytes, 0);
            }

            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
