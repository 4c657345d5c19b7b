/*
 * Token wraps one string that is either empty or the encrypted form of a login and password built
 * by TokenCrypto.EncryptCredentials, and equality, hashing and ToString all work on that string
 * alone. The single-string constructor takes a token that already exists, while the credential
 * constructors trim both parts and encrypt them into a new one.
 */
using QuaneTia.CommonUtils.Extenders;
using QuaneTia.CommonUtils.Interfaces;
using QuaneTia.CommonUtils.String;
using System;
using System.Reflection;
using System.Security;

namespace QuaneTia.CommonUtils.Crypto
{
    [Serializable]
    [Obfuscation(Exclude = true, Feature = "renaming", StripAfterObfuscation = true)]
    public struct Token : IToken, ICloneable<IToken>
    {
        #region Members

        private readonly string _token;

        #endregion

        #region Constructor

        public Token(string token)
        {
            // Stored as given, so this constructor expects text that is already a token; an input
            // that IsNullOrEmpty reports as empty is stored as "".
            _token = token.IsNullOrEmpty() ? "" : token;
        }

        public Token(string login, string password)
        {
            if (login.Trim() == "" && password.Trim() == "")
            {
                _token = "";
                return;
            }

            // The token is empty only when both trimmed parts are blank; a blank login with a
            // password still gets encrypted.
            _token = TokenCrypto.EncryptCredentials(login.Trim(), password.Trim());
        }

        public Token(string login, SecureString password)
        {
            if (login.IsNullOrEmpty() || login.Trim() == "")
            {
                // A blank login gives an empty token only if the password is also null or blank.
                // With a real login and a null password, ConvertToUnsecureString returns an empty
                // string, so the login is encrypted with an empty password.
                if (password == null || password.ConvertToUnsecureString().Trim() == "")
                {
                    _token = "";
                    return;
                }
            }

            _token = TokenCrypto.EncryptCredentials(login.IsNullOrEmpty() ? "" : login.Trim(),
                password.ConvertToUnsecureString().Trim());
        }

        #endregion

        #region IToken members

        public override bool Equals(object obj)
        {
            // Compares the encrypted strings ordinally; an object of any other type is never
            // equal.
            return obj is Token && _token == ((Token)obj)._token;
        }

        public static bool operator ==(Token t1, Token t2)
        {
            return t1.Equals(t2);
        }

        public static bool operator !=(Token t1, Token t2)
        {
            return !t1.Equals(t2);
        }

        /// <summary>
        /// Returns encrypted string
        /// </summary>
        public override string ToString()
        {
            return _token;
        }

        /// <summary>
        /// Returns the hash code of inner token
        /// </summary>
        public override int GetHashCode()
        {
            return _token.GetHashCode();
        }

        public IToken Clone()
        {
            // MemberwiseClone copies the struct and its one field into a new boxed value.
            return (IToken) MemberwiseClone();
        }
        
        #endregion
    }
}
