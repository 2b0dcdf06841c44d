/*
 * Builds a string of the requested length from 62 letters and digits. Each character comes from
 * one byte of the system cryptographic generator.
 */
using System.Security.Cryptography;
using System.Text;

namespace PeldaVio
{
    public class CryptoRandomStringGenerator
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string Generate(int length)
        {
            var result = new StringBuilder(length);
            var data = new byte[length];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
                for (int i = 0; i < length; i++)
                {
                    // Each byte is mapped into the 62-character range by remainder. For example,
                    // byte 200 gives 200 % 62 = 14, which selects 'O'.
                    int index = data[i] % Chars.Length;
                    result.Append(Chars[index]);
                }
            }

            return result.ToString();
        }
    }
}
