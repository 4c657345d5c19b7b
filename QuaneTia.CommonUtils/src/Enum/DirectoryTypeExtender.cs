/*
 * Maps the AD and GeneralLdap directory types to display names and throws for any other value, so
 * each new enum member needs a case here.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    public static class DirectoryTypeExtender
    {
        public static string DisplayName(this DirectoryType directoryType)
        {
            switch (directoryType)
            {
                case DirectoryType.AD:
                    return "Active Directory (AD)";
                case DirectoryType.GeneralLdap:
                    return "General LDAP";
                default:
                    throw new Exception("Unexpected DirectoryType detected");
            }
        }
    }
}
