using System.Security.Cryptography;
using QuaneTia.CommonUtils.Stream;
using QuaneTia.CommonUtils.String;
using System.Text;
using System;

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

        public static byte[] RandomBytes(int size)
        {
            var result = new byte[size];
            new RNGCryptoServiceProvider().GetBytes(result);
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

        public static SymmetricAlgorithm CreateSymmetricProvider(string password)
        {
            var salt = "SALT_PLACEHOLDER".StringToUnicodeBytes();
            var iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            var pass = password.StringToUnicodeBytes();

            var provider = GetAESProvider();
            var rfc = new Rfc2898DeriveBytes(pass, salt, 2000);

            provider.Key = rfc.GetBytes(AesKeySize / 8);
            provider.IV = iv;
            return provider;
        }

        public static string EncryptString(string data, string password)
        {
            if (data.IsNullOrEmpty())
            {
                return data;
            }

            var uData = data.StringToUnicodeBytes();

            using (var provider = CreateSymmetricProvider(password))
            {
                return EncryptData(uData, provider).BytesToString();
            }
        }

        public static byte[] EncryptData(byte[] data, SymmetricAlgorithm provider)
        {
            using (var encryptor = provider.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static string DecryptString(string data, string password)
        {
            var bytes = data.StringToBytes();

            using (var provider = CreateSymmetricProvider(password))
            {
                return Decrypt(bytes, provider).UnicodeBytesToString();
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
