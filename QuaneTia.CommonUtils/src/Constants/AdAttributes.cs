/*
 * Holds LDAP attribute names as string constants for directory queries, and the standard directory
 * ports: 389 for LDAP, 636 for LDAP over SSL, 3268 for the global catalog and 3269 for the global
 * catalog over SSL.
 */
namespace QuaneTia.CommonUtils.Constants
{
	public static class AdAttributes
	{
		public const string CN = "cn";
		public const string DEFAULT_NAMING_CONTEXT = "defaultNamingContext";
		public const string DISPLAY_NAME = "displayName";
		public const string DISTINGUISHED_NAME = "distinguishedName";
		public const string DNS_HOST_NAME = "DnsHostName";
		public const string DNS_ROOT = "dnsRoot";
		public const string DS_SERVICE_NAME = "dsServiceName";
		public const string GROUP_MEMBERSHIP = "member";
		public const string HIGHEST_COMMITTED_USN = "highestCommittedUSN";
		public const string NAME = "name";
		public const string NET_BIOS_NAME = "NETBIOSName";
		public const string OBJECT_CLASS = "objectClass";
		public const string OBJECT_CATEGORY = "objectcategory";
		/// <summary>
		/// This is a value for the objectClass attribute rather than an attribute name itself.
		/// </summary>
		public const string OBJECT_CLASS_GROUP = "group";
		public const string OU = "ou";
		public const string PRIMARY_GROUP_ID = "primarygroupid";
		public const string PRIMARY_GROUP_TOKEN = "primarygrouptoken";
        public const string PROXY_ADDRESSES = "proxyaddresses";
		public const string SAM_ACCOUNT_NAME = "sAMAccountName";
		public const string UPN_ACCOUNT_NAME = "userPrincipalName";
		public const string USER_GUID = "objectGUID";

		/// <summary>
		/// Attribute names for the parts of a person's name: first name, initials, middle name and
		/// surname (sn).
		/// </summary>
		public const string GivenName = "givenName";
		public const string Initials = "initials";
		public const string MiddleName = "middleName";
		public const string Sn = "sn";
	}

    // These are taken from http://technet.microsoft.com/en-gb/library/cc961803.aspx
    public static class AdConstants
    {
        /// <summary>
        /// Each secure port pairs with a plain one: 636 with 389, and 3269 with 3268.
        /// </summary>
        public const int LDAPS_PORT = 636;
        public const int LDAP_PORT = 389;
        public const int GCS_PORT = 3269;
        public const int GC_PORT = 3268;
    }
}
