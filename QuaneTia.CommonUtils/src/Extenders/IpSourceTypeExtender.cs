/*
 * Maps the three IpSourceType values to display names, with None shown as "Do not collect"; any
 * other value throws ArgumentException.
 */
using QuaneTia.CommonUtils.Enum;
using System;


namespace QuaneTia.CommonUtils.Extenders
{
    public static class IpSourceTypeExtender
    {
        public static string DisplayName(this IpSourceType type)
        {
            switch (type)
            {
                case IpSourceType.Header:
                    return "HTTP header";
                case IpSourceType.Ip:
                    return "Network connection";
                case IpSourceType.None:
                    return "Do not collect";
                default:
                    throw new ArgumentException("Unknown IpSourceType detected!");
            }
        }
    }
}
