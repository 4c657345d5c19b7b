using System;
using QuaneTia.Uss.AdConnector.Logging;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Represents UserManager interface for syncing
    /// </summary>
    public interface ISyncUsersManager
    {
        /// <summary>
        /// Start syncing users
        /// </summary>
        /// <param name="syncDomainsDueTime">Interval for syncDomains method</param>
        /// <param name="syncUsersDueTime">Interval for syncUsers method</param>
        void Start(TimeSpan syncDomainsDueTime, TimeSpan syncUsersDueTime);

        /// <summary>
        /// Stop syncing users
        /// </summary>
        void Stop();

        /// <summary>
        /// Pause syncing users for a temp time
        /// </summary>
        void Pause(int timeoutSeconds);

        /// <summary>
        /// Resume syncing users with new intervals
        /// </summary>
        /// <param name="syncDomainsDueTime">Interval for syncDomains method</param>
        /// <param name="syncUsersDueTime">Interval for syncUsers method</param>
        void Resume(TimeSpan syncDomainsDueTime, TimeSpan syncUsersDueTime);
    }
}
