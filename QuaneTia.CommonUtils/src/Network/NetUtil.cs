/*
 * Tells whether a string parses as an IPv4 or IPv6 address; the parsed address is discarded.
 */
using System.Net;

namespace QuaneTia.CommonUtils.Network
{
    public static class NetUtil
    {
        public static bool IsIpAddress(string value)
        {
            IPAddress address;
            return IPAddress.TryParse(value, out address);
        }
    }
}
