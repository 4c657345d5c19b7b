using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using QuaneTia.CommonUtils.Network;
using QuaneTia.CommonUtils.Pattern;

namespace QuaneTia.CommonUtils.Dns
{
    public sealed class DnsUtil : SingletonBase<DnsUtil>
    {
        #region fields
        private readonly Dictionary<string, string> _cache;
        private readonly object _lock = new object();
        #endregion fields

        #region ctor
        private DnsUtil()
        {
            var curProcName = Process.GetCurrentProcess().ProcessName;
            var isTestDll = curProcName.StartsWith("vstest", StringComparison.InvariantCultureIgnoreCase) ||
                            curProcName.StartsWith("QTAgen", StringComparison.InvariantCultureIgnoreCase);

            RefreshLocalHost();

            if (!isTestDll)
            {
                this._cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
        #endregion 

        #region properties
        public string LocalHostName { get; private set; }

        #endregion 

        #region methods
        /// <summary>
        /// Attempts to resolve the specified hostname or ip address. No exception will
        /// be thrown if the hostname or the ip address could not be resolved. In such case,
        /// the input value will be returned. 
        /// </summary>
        public string TryResolve(string hostOrIpAddress)
        {
            string result;
            this.TryResolve(hostOrIpAddress, out result);
            return result;
        }

        /// <summary>
        /// Attempts to resolve the specified hostname or ip address. 
        /// </summary>
        /// <returns>True if the host was resolved succesfully, false otherwise.</returns>
        public bool TryResolve(string hostOrIpAddress, out string resolvedHost)
        {
            resolvedHost = hostOrIpAddress;
            bool result = false;
            try
            {
                bool resolvedFromCache;
                lock (this._lock)
                {
                    // Test processes keep no cache.
                    resolvedFromCache = this._cache?.TryGetValue(hostOrIpAddress, out resolvedHost) == true;
                }

                if (!resolvedFromCache)
                {
                    // A failed lookup is not cached, so a later call tries again.
                    resolvedHost = this.TryResolveFullyQualifiedDomainName(hostOrIpAddress);
                    if (resolvedHost == null)
                    {
                        resolvedHost = hostOrIpAddress;
                        return false;
                    }
                    lock (this._lock)
                    {
                        if (this._cache != null)
                        {
                            this._cache[hostOrIpAddress] = resolvedHost;
                        }
                    }
                }

                result = !NetUtil.IsIpAddress(resolvedHost);
            }
            catch (Exception) { }
            return result;
        }
        #endregion methods

        #region ### Private ###

        /// <summary>
        /// Returns null when the lookup fails.
        /// </summary>
        private string TryResolveFullyQualifiedDomainName(string hostOrIpAddress)
        {
            string result = null;
            try
            {
                result = System.Net.Dns.GetHostEntry(hostOrIpAddress).HostName;
            }
            catch (Exception) { }
            return result?.ToLower();
        }

        private void RefreshLocalHost()
        {
            this.LocalHostName = System.Net.Dns.GetHostName();
        }
        #endregion private
    }
}
