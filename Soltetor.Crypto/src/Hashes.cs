/*
 * Hashes UTF-8 text with MD5, SHA-512 or SHA3-512 and returns the digest as uppercase hex without
 * separators. SHA3-512 uses BouncyCastle's Sha3Digest instead of the .NET library.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Soltetor.Crypto
{
    public class Hashes
    {
        public static string GetMD5Hash(string input)
        {
            MD5 md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so the 16-byte MD5 digest becomes 32
                // characters.
                sBuilder.Append(data[i].ToString("X2"));
            }

            return sBuilder.ToString();
        }

        public static string GetSHA512Hash(string input)
        {
            SHA512 sha512Hash = SHA512.Create();
            byte[] data = sha512Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("X2"));
            }

            return sBuilder.ToString();
        }

        public static string GetSHA3_512Hash(string inputString)
        {
            var digest = new Sha3Digest(512);
            byte[] byteArray = Encoding.UTF8.GetBytes(inputString);
            digest.BlockUpdate(byteArray, 0, byteArray.Length);
            // A 512-bit digest is 64 bytes, written from offset 0.
            var result = new byte[64];
            digest.DoFinal(result, 0);

            // BitConverter yields pairs like 0A-FF, so removing dashes matches the X2 format
            // above.
            return System.BitConverter.ToString(result).Replace("-", "").ToUpperInvariant();
        }
    }
}
