using System;
using QuaneTia.Uss.AdConnector.Logging;

namespace QuaneTia.Uss.AdConnector.TokenStorage
{
    /// <summary>
    /// Represents token storage interface
    /// </summary>
    public interface ITokenStore
    {
        /// <summary>
        /// Retrieves a stored  tokens from user. Return null if this tokens not saved or expired
        /// </summary>
        /// <param name="username">token related user name </param>
        /// <param name="tokenRenewalBuffer">Expire token until renewal buffer time</param>
        /// <returns>Token</returns>
        Token GetToken(string username, TimeSpan? tokenRenewalBuffer = null);

        /// <summary>
        /// Save user's tokens 
        /// </summary>
        /// <param name="username">token related user name </param>
        /// <param name="token">Token which needs saving</param>
        void SaveToken(string username, Token token);

        /// <summary>
        /// Update user's tokens 
        /// </summary>
        /// <param name="username">token related user name </param>
        /// <param name="token">Token which needs saving</param>
        void UpdateToken(string username, Token token);

        /// <summary>
        /// Delete expired tokens
        /// </summary>
        void ClearExpiredTokens();

        /// <summary>
        /// Removes stored Token
        /// </summary>
        void ClearToken(string userName);
    }
}
