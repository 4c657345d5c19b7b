/*
 * Checks three things: password-based string encryption round-trips only with the right password,
 * differs on each call and refuses tampered data; credential token encryption gives the same
 * output under parallel use as in sequence; and local-machine protected storage round-trips and
 * answers empty input with null.
 */
using System.Linq;
using System.Threading.Tasks;
using QuaneTia.CommonUtils.Crypto;
using QuaneTia.CommonUtils.String;
using Xunit;
using Crypto = QuaneTia.CommonUtils.Crypto.Crypto;

namespace QuaneTia.Tests.CommonUtils
{
    public class CryptoTests : TestEnvironment
    {
        [Fact]
        public void EncryptStringRoundTripsOnlyWithTheSamePassword()
        {
            var encrypted = Crypto.EncryptString("Top secret ÆØÅ", "pass1");

            Assert.NotEqual("Top secret ÆØÅ", encrypted);
            Assert.Equal("Top secret ÆØÅ", Crypto.DecryptString(encrypted, "pass1"));
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Crypto.DecryptString(encrypted, "pass2"));

            // Each encryption has its own salt and IV, and altered data is refused.
            Assert.NotEqual(encrypted, Crypto.EncryptString("Top secret ÆØÅ", "pass1"));
            var altered = encrypted.StringToBytes();
            // Flips the lowest bit of the middle byte. For a 100-byte blob that is byte 50.
            // Decryption with the right password must still throw.
            altered[altered.Length / 2] ^= 1;
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Crypto.DecryptString(altered.BytesToString(), "pass1"));
        }

        [Fact]
        public void TokensCreatedOnManyThreadsMatchTheOnesCreatedOnOne()
        {
            var logins = Enumerable.Range(0, 2000).Select(i => "user" + i + "@qt.test").ToArray();
            // The expected tokens are built on one thread first. The comparison only holds because
            // the same login and password always give the same token.
            var expected = logins.Select(x => TokenCrypto.EncryptCredentials(x, "Pass-" + x)).ToArray();

            var actual = new string[logins.Length];
            // Up to 8 threads share the 2000 logins. Each iteration writes only its own slot i of
            // actual, so the array needs no lock.
            Parallel.For(0, logins.Length, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => actual[i] = TokenCrypto.EncryptCredentials(logins[i], "Pass-" + logins[i]));

            Assert.Equal(expected, actual);
        }

        [Fact]
        public void ProtectedStorageRoundTrips()
        {
            var first = Crypto.ProtectedStorage.LocalMachine.Encrypt("It's the secret!".StringToUnicodeBytes());
            var second = Crypto.ProtectedStorage.LocalMachine.Encrypt("It's the secret!".StringToUnicodeBytes());

            // Two encryptions of the same text must differ.
            Assert.NotEqual(first, second);
            Assert.Equal("It's the secret!", Crypto.ProtectedStorage.LocalMachine.Decrypt(first).UnicodeBytesToString());
            // Empty input gives null rather than throwing.
            Assert.Null(Crypto.ProtectedStorage.LocalMachine.Decrypt(""));
        }
    }
}
