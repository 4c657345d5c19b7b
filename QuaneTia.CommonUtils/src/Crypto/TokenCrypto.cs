/*
 * TokenCrypto turns text into a token in three steps. It puts a five-digit checksum in front of
 * the text, encodes the result as UTF-16, and encrypts it with Triple DES under a fixed key and
 * vector. The cipher bytes are then passed to BytesToHexString.
 */
using QuaneTia.CommonUtils.Stream;
using System.Security.Cryptography;
using System.Text;

namespace QuaneTia.CommonUtils.Crypto
{
    public class TokenCrypto
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_24_BYTES");
        private static readonly byte[] Vector = Encoding.ASCII.GetBytes("IV_PLACE");
        private static readonly TripleDESCryptoServiceProvider Tdes = new TripleDESCryptoServiceProvider();
        // A new transform each time: a transform keeps state between calls and isn't thread-safe.
        private static ICryptoTransform Encryptor => Tdes.CreateEncryptor(Key, Vector);
        private static readonly UnicodeEncoding Encoder = new UnicodeEncoding();

        public static string Encrypt(string text)
        {
            // CheckSum always falls between 0 and 32766, so D5 always gives exactly five digits;
            // for example "A" sums to 1184 and becomes "01184A".
            text = string.Format("{0:D5}", CheckSum(text)) + text;
            var buffer = Encoder.GetBytes(text);
            using (var encryptor = Encryptor)
            {
                return encryptor.TransformFinalBlock(buffer, 0, buffer.Length).BytesToHexString();
            }
        }

        public static string EncryptCredentials(string login, string password)
        {
            var credentials = string.Concat(login, Separator, password);
            return Encrypt(credentials);
        }

        public static short CheckSum(string text)
        {
            var bytes = Encoder.GetBytes(text);
            short result = 0;
            // The text must not be empty, because the first previous value is the last byte; for
            // "A" the UTF-16 bytes are 65 and 0, so previous starts at 0.
            int previous = bytes[bytes.Length - 1];

            for (int i = 0; i < bytes.Length; ++i)
            {
                // Tracing "A": step one is 66 * (0 + 0 + 1) = 66, shifted to 1056; step two is 1 *
                // (1 + 6 + 1) = 8, shifted to 128; the total is 1184.
                int value = (bytes[i] + 1) * ((i % 20) + (previous % 10) + 1);
                value = (short)value;
                value = (value << 4) + (value >> 10);
                // Every value added is positive, and the modulo keeps the sum below
                // short.MaxValue, so the result is never negative.
                result = (short)((result + value) % short.MaxValue);
                previous = value;
            }

            return result;
        }

        private const string Separator = "\n####\n";
    }
}
