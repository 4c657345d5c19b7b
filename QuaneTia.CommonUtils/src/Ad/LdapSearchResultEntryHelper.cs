using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using QuaneTia.CommonUtils.String;

namespace QuaneTia.CommonUtils.Ad
{
    /// <summary>
    /// Helpers for reading values from LDAP search entries, including ranged retrieval of large
    /// multi-valued attributes.
    /// </summary>
    public class LdapSearchResultEntryHelper
    {
        private const string AttributeNotFoundMessage = "The group '{0}' was found but it doesn't have the specified LDAP attribute '{1}' for group membership.{2}Please check the specified attribute.";

        /// <summary>
        /// Retrieves all of the attributes for a group membership in ranges until all members are loaded.
        /// Throws LdapSyncException if an unexpected end of range is received for the object specified.
        /// </summary>
        /// <param name="connect">The LdapConnection to use to retrieve the attributes.</param>
        /// <param name="dn">The distinguished name for the object to query.</param>
        /// <param name="attribute">The multi-value attribute to retrieve in ranges.</param>
        /// <param name="warnings">List of warnings to which any encountered warnings will be added.</param>
        /// <returns>The complete list of attributes.</returns>
        public static List<string> AttributeRangeRetrieve(LdapConnection connect, string dn, string attribute, List<string> warnings)
        {
            // Counts the values read so far. The next range starts from this count.
            var currentAttributeRangeIndex = 0;
            var multiValuedAttributes = new List<string>();
            var attributeRangeFormatter = attribute + ";range={0}-{1}";

            // A base-scope read of this one object. The first request asks for the plain attribute
            // name, and the server may answer with a ";range=a-b" name.
            var searchRequest = new SearchRequest(dn, "(" + attribute + "=*)", SearchScope.Base, new[] { attribute });
            while (true)
            {
                var searchResult = (SearchResponse)connect.SendRequest(searchRequest);

                // A missing response or an unexpected number of entries ends the loop and falls
                // through to the warning at the end.
                if (searchResult == null || searchResult.Entries.Count != 1) break;

                var entry = searchResult.Entries[0];

                if (entry.Attributes.AttributeNames != null && entry.Attributes.AttributeNames.Count == 0)
                {
                    warnings.Add(string.Format(AttributeNotFoundMessage, dn, attribute, Environment.NewLine));
                    return multiValuedAttributes;
                }
                string attributeToRetrieve = string.Empty;
                if (entry.Attributes.AttributeNames != null)
                {
                    foreach (string attributeName in entry.Attributes.AttributeNames)
                    {
                        // Prefers a returned name that contains "=", meaning a ranged name. If
                        // none does, the last match is used.
                        if (attributeName.StartsWith(attribute, StringComparison.OrdinalIgnoreCase))
                        {
                            attributeToRetrieve = attributeName;
                            if (attributeToRetrieve.IndexOf("=", StringComparison.Ordinal) >= 0)
                            {
                                break;
                            }
                        }
                    }
                }
                if (StringUtil.IsNullOrEmpty(attributeToRetrieve))
                {
                    warnings.Add(string.Format(AttributeNotFoundMessage, dn, attribute, Environment.NewLine));
                    return multiValuedAttributes;
                }
                // Retieve the attribute while we're in a result set.
                bool rangeEnd = attributeToRetrieve.EndsWith("*") || string.Compare(attributeToRetrieve, attribute, StringComparison.OrdinalIgnoreCase) == 0;
                // The number of values in this page. It is also used as the width of the next
                // requested range.
                int rangeLimit = entry.Attributes[attributeToRetrieve].Count;
                // A non-final page with no values would never advance the range, so it is treated
                // as an error.
                if (!rangeEnd && rangeLimit == 0)
                {
                    throw new LdapSyncException("Unexpected end of range '" + attribute + "' received for entry '" + entry.DistinguishedName + "'");
                }
                foreach (var name in entry.Attributes[attributeToRetrieve].GetValues(typeof(string)))
                {
                    multiValuedAttributes.Add((string)name);
                    ++currentAttributeRangeIndex;
                }

                // If we've reached the end of the range, exit, otherwise set the next search range.
                if (rangeEnd) return multiValuedAttributes;
                // format here is member;range=1500-2999
                attributeToRetrieve = string.Format(attributeRangeFormatter, currentAttributeRangeIndex, currentAttributeRangeIndex + rangeLimit);

                // Set up the request we'll use.
                searchRequest.Attributes.Clear();
                searchRequest.Attributes.Add(attributeToRetrieve);
            }

            // No single entry was returned for the request, so the attribute could not be read completely
            warnings.Add(string.Format(AttributeNotFoundMessage, dn, attribute, Environment.NewLine));
            return multiValuedAttributes;   
        }

        /// <summary>
        /// byte[] is cast directly. Every other type goes through Convert.ChangeType from the
        /// string value, so a failed conversion throws here.
        /// </summary>
        internal static T GetAttributeValue<T>(object value)
        {
            T result;
            if (typeof(T) == typeof(byte[]))
            {
                result = (T)value;
            }
            else
            {
                result = (T)Convert.ChangeType(value, typeof(T));
            }
            return result;
        }

        /// <summary>
        /// Returns defaultValue when the attribute is missing, has no values, or fails conversion.
        /// Only the first value is read.
        /// </summary>
        internal static T GetAttribute<T>(SearchResultEntry entry, string propertyName, T defaultValue)
        {
            try
            {
                T result = defaultValue;
                if (entry.Attributes.Contains(propertyName))
                {
                    var values = entry.Attributes[propertyName].GetValues(typeof(T) == typeof(byte[]) ? typeof(T) : typeof(string));
                    if (values.Any())
                    {
                        result = GetAttributeValue<T>(values.First());
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string GetPropertyString(SearchResultEntry entry, string propertyName)
        {
            return GetAttribute<string>(entry, propertyName, string.Empty);
        }

        public static long GetPropertyLong(SearchResultEntry entry, string propertyName, long defaultValue)
        {
            return GetAttribute<long>(entry, propertyName, defaultValue);
        }
    }
}
