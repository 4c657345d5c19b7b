/*
 * Caches one USS access token per user name in a thread-safe dictionary. A read returns a copy
 * that is flagged for renewal when close to expiry. An expired token is hidden from reads at once,
 * but only ClearExpiredTokens or ClearToken removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using QuaneTia.AdConnector;

namespace QuaneTia.Uss.AdConnector.TokenStorage
{
    /// <summary>
    /// Keeps the USS tokens in memory, per user name (letter case ignored).
    /// </summary>
    internal class TokenStore : ITokenStore
    {
        private readonly IUSSSettings _settings;
        private readonly ConcurrentDictionary<string, Token> _tokens = new ConcurrentDictionary<string, Token>(StringComparer.OrdinalIgnoreCase);

        public TokenStore(IUSSSettings settings)
        {
            _settings = settings;
        }

        public Token GetToken(string username, TimeSpan? tokenRenewalBuffer = null)
        {
            Token token;
            // The null check comes first because ConcurrentDictionary throws on a null key; an
            // expired token reads as null but stays stored.
            if (username == null || !_tokens.TryGetValue(username, out token) || token.Expiration <= DateTime.UtcNow)
            {
                return null;
            }
            // A new Token carries the flag, and the stored one is left unchanged; for a token
            // expiring at 10:05 with a 10-minute buffer, a read at 10:00 still returns it, with
            // ShouldRenew true.
            return new Token(token.AccessToken, token.Expiration)
            {
                ShouldRenew = token.Expiration - (tokenRenewalBuffer ?? _settings.TokenRenewalBuffer) <= DateTime.UtcNow
            };
        }

        public void SaveToken(string username, Token token)
        {
            // Overwrites any token already stored for the name, exactly as UpdateToken does.
            _tokens[username] = token;
        }

        public void UpdateToken(string username, Token token)
        {
            _tokens[username] = token;
        }

        public void ClearExpiredTokens()
        {
            foreach (var pair in _tokens.Where(x => x.Value.Expiration <= DateTime.UtcNow).ToList())
            {
                _tokens.TryRemove(pair.Key, out _);
            }
        }

        public void ClearToken(string userName)
        {
            _tokens.TryRemove(userName, out _);
        }
    }
}
