/*
 * Maps each AdProtocol to its display name; any value other than LDAP or GC throws a plain
 * Exception rather than returning a fallback.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    public static class AdProtocolExtender
    {
        /// <summary>
        /// Returns display name of protocol
        /// </summary>
        public static string DisplayName(this AdProtocol protocol)
        {
            switch (protocol)
            {
                case AdProtocol.LDAP:
                    return "LDAP";
                case AdProtocol.GC:
                    return "Global Catalog";
                default:
                    throw new Exception("Unknown AD protocol type detected!");
            }
        }
    }
}
