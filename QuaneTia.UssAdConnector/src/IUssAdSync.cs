using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Represents ad syncing interface
    /// </summary>
    public interface IUssAdSync
    {
        /// <summary>
        /// synced or not
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// disabled because not synchronization
        /// </summary>
        bool Disabled { get; }


        /// <summary>
        /// Initialize Active Directory
        /// </summary>
        bool Init();

        /// <summary>
        /// Start syncing
        /// </summary>
        void Sync();

        /// <summary>
        /// related client address
        /// </summary>
        Domain Domain { get; }
    }

}
