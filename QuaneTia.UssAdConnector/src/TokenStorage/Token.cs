using System;

namespace QuaneTia.Uss.AdConnector.TokenStorage
{
    /// <summary>
    /// An access token of the USS API and when it expires (UTC).
    /// </summary>
    public class Token
    {
        public Token(string accessToken, DateTime expiration)
        {
            AccessToken = accessToken;
            Expiration = expiration;
        }

        public string AccessToken { get; }

        public DateTime Expiration { get; }

        /// <summary>
        /// Set by the store when the token expires within the renewal buffer.
        /// </summary>
        public bool ShouldRenew { get; internal set; }
    }
}
