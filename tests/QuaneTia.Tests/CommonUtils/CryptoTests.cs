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
        }

        [Fact]
        public void ProtectedStorageRoundTrips()
        {
            var first = Crypto.ProtectedStorage.LocalMachine.Encrypt("It's the secret!".StringToUnicodeBytes());
            var second = Crypto.ProtectedStorage.LocalMachine.Encrypt("It's the secret!".StringToUnicodeBytes());

            Assert.NotEqual(first, second);
            Assert.Equal("It's the secret!", Crypto.ProtectedStorage.LocalMachine.Decrypt(first).UnicodeBytesToString());
            Assert.Null(Crypto.ProtectedStorage.LocalMachine.Decrypt(""));
        }
    }
}
