/*
 * Computes the SHA-1 hash of a file's contents while streaming them from disk and returns it as
 * lowercase hex with no prefix. AutoUpdateClient compares this string with the hash the service
 * sent.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    public static class FileChecksumCalculator
    {
        public static string ComputeHash(string fileName)
        {
            using (var sha1 = SHA1.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    // Passing false leaves out the "0x" prefix, so a 20-byte digest becomes
                    // exactly 40 characters.
                    return ToHexString(sha1.ComputeHash(stream), false);
                }
            }
        }

        private static string ToHexString(byte[] bytes, bool includeHexPrefix = true)
        {
            StringBuilder hex;
            if (includeHexPrefix)
            {
                hex = new StringBuilder("0x");
            }
            else
            {
                hex = new StringBuilder();
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                // "x2" always gives two lowercase digits, for example 10 becomes "0a" and 255
                // becomes "ff".
                string byteString = bytes[i].ToString("x2");

                if (byteString.Length == 1)
                {
                    hex.Append("0" + byteString);
                }
                else
                {
                    hex.Append(byteString);
                }
            }
            return hex.ToString();
        }
    }
}
