using System;
using System.Security;
using System.Text;
using QuaneTia.CommonUtils.Extenders;

namespace QuaneTia.AdConnector
{
    /// <summary>
    /// One stored USS account: user name, password and account id, kept together as one SecureString.
    /// </summary>
    internal class AccountToken
    {
        private const char Separator = '\n';

        /// <summary>
        /// Reads a token written by ToSecureString.
        /// </summary>
        public AccountToken(SecureString token)
        {
            var parts = token.ConvertToUnsecureString().Split(Separator);
            UserName = Decode(parts[0]);
            Password = Decode(parts[1]).ConvertToSecureString();
            AccountId = parts[2].Length == 0 ? (long?)null : long.Parse(parts[2]);
        }

        public AccountToken(string userName, SecureString password, long? accountId)
        {
            UserName = userName;
            Password = password;
            AccountId = accountId;
        }

        public string UserName { get; }

        public SecureString Password { get; }

        public long? AccountId { get; set; }

        public SecureString ToSecureString()
        {
            return string.Join(Separator.ToString(), Encode(UserName), Encode(Password.ConvertToUnsecureString()), AccountId?.ToString() ?? "")
                .ConvertToSecureString();
        }

        // Each part is kept as Base64 of its UTF-8 bytes, so no character of it can clash with the separator.
        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        private static string Decode(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
