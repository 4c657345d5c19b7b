using System.Security.Cryptography;
using QuaneTia.CommonUtils.Stream;
using QuaneTia.CommonUtils.String;
using System;
using System.Linq;

namespace QuaneTia.CommonUtils.Crypto
{
    /// <summary>
    /// Helper class containing routines to encrypt and decrypt data.
    /// Uses AES algorithm.
    /// </summary>
    public static class Crypto
    {
        private const int ProtectedStorageEntropySize = 12;

        private const int AesKeySize = 256;

        private const int SaltSize = 16;

        private const int IvSize = 16;

        private const int MacSize = 32;

        public static byte[] RandomBytes(int size)
        {
            var result = new byte[size];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(result);
            }
            return result;
        }

        public static SymmetricAlgorithm GetAESProvider()
        {
            return new RijndaelManaged
            {
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }

        /// <summary>
        /// Derives the AES key, and the key that authenticates the encrypted data, from the
        /// password and the salt.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricProvider(string password, byte[] salt, byte[] iv, out byte[] macKey)
        {
            var pass = password.StringToUnicodeBytes();

            var provider = GetAESProvider();
            var rfc = new Rfc2898DeriveBytes(pass, salt, 2000);

            provider.Key = rfc.GetBytes(AesKeySize / 8);
            provider.IV = iv;
            macKey = rfc.GetBytes(MacSize);
            return provider;
        }

        /// <summary>
        /// The result holds a new random salt and IV, the encrypted data, and an HMAC-SHA256 of
        /// all three.
        /// </summary>
        public static string EncryptString(string data, string password)
        {
            if (data.IsNullOrEmpty())
            {
                return data;
            }

            var uData = data.StringToUnicodeBytes();
            var salt = RandomBytes(SaltSize);
            var iv = RandomBytes(IvSize);

            using (var provider = CreateSymmetricProvider(password, salt, iv, out var macKey))
            using (var hmac = new HMACSHA256(macKey))
            {
                var message = salt.Combine(iv).Combine(EncryptData(uData, provider));
                return message.Combine(hmac.ComputeHash(message)).BytesToString();
            }
        }

        public static byte[] EncryptData(byte[] data, SymmetricAlgorithm provider)
        {
            using (var encryptor = provider.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the data was altered or the password is wrong.
        /// </summary>
        public static string DecryptString(string data, string password)
        {
            var bytes = data.StringToBytes();
            var message = bytes.Take(bytes.Length - MacSize).ToArray();
            if (message.Length < SaltSize + IvSize)
            {
                throw new CryptographicException("The encrypted data is too short.");
            }

            using (var provider = CreateSymmetricProvider(password, message.Take(SaltSize).ToArray(),
                message.Skip(SaltSize).Take(IvSize).ToArray(), out var macKey))
            using (var hmac = new HMACSHA256(macKey))
            {
                // Every byte is compared, so the time taken tells nothing of where they differ.
                var mac = hmac.ComputeHash(message);
                var difference = 0;
                for (var i = 0; i < MacSize; i++)
                {
                    difference |= mac[i] ^ bytes[message.Length + i];
                }
                if (difference != 0)
                {
                    throw new CryptographicException("The encrypted data is not authentic.");
                }

                return Decrypt(message.Skip(SaltSize + IvSize).ToArray(), provider).UnicodeBytesToString();
            }
        }

        public static byte[] Decrypt(byte[] data, SymmetricAlgorithm provider)
        {
            using (var decryptor = provider.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Provides methods of protecting data using windows accounts'
        /// secret keys.
        /// </summary>
        /// <example>
        /// To protect some data, do:
        /// <code>
        ///     var encryptedText = Crypto.ProtectedStorage.LocalMachine.Encrypt("It's the secret!".UnicodeToBytes());
        ///     
        ///     // Now we have encryptedText string that should be published somewhere and may be used later
        ///     // when needed. 
        ///     
        ///     var secret = Crypto.ProtectedStorage.LocalMachine.Decrypt(encryptedText).UnicodeBytesToString();
        ///     // secret is now "It's the secret!"
        /// </code>
        /// </example>
        public static class ProtectedStorage
        {   
            private static string Encrypt(byte[] secret, DataProtectionScope protectionScope)
            {
                var entropy = RandomBytes(ProtectedStorageEntropySize);

                var encryptedData = System.Security.Cryptography.ProtectedData.Protect(secret, entropy, protectionScope);

                return entropy.Combine(encryptedData).BytesToString();
            }

            private static byte[] Decrypt(string message, DataProtectionScope protectionScope)
            {
                byte[] data = null;

                if (!string.IsNullOrEmpty(message))
                {
                    var messageBytes = message.StringToBytes();

                    var entropy = new byte[ProtectedStorageEntropySize];
                    var encryptedData = new byte[messageBytes.Length - ProtectedStorageEntropySize];

                    Array.Copy(messageBytes, entropy, ProtectedStorageEntropySize);
                    Array.Copy(messageBytes, ProtectedStorageEntropySize, encryptedData, 0, encryptedData.Length);

                    data = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, entropy, protectionScope);
                }

                return data;
            }

            /// <summary>
            /// Encrypts the secret using local machine storage key
            /// </summary>
            public static class LocalMachine
            {
                /// <summary>
                /// Encrypts the secret using local machine storage key
                /// </summary>
                public static string Encrypt(byte[] secret)
                {
                    return Crypto.ProtectedStorage.Encrypt(secret, DataProtectionScope.LocalMachine);
                }

                /// <summary>
                /// Decrypts the secret using local machine storage key.
                /// </summary>
                public static byte[] Decrypt(string message)
                {
                    return Crypto.ProtectedStorage.Decrypt(message, DataProtectionScope.LocalMachine);
                }
            }
        }
    }
}
