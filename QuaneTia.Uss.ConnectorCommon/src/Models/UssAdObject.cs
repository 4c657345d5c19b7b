/*
 * Builds the object sent to USS from an LDAP entry given as attribute names mapped to values. The
 * well-known attributes go into typed properties, and every other attribute is copied into
 * Attributes, all looked up with letter case ignored. Equality compares every sent property and
 * treats array values as ordered. The hash uses only the object GUID, so equal objects always hash
 * alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTia.CommonUtils.Constants;

namespace QuaneTia.Uss.ConnectorCommon.Models
{
    /// <summary>
    /// An Active Directory object as it is sent to USS: the well-known attributes by name, the
    /// entry's other attributes in Attributes.
    /// </summary>
    public class UssAdObject
    {
        /// <summary>
        /// The keys the constructor lifts into properties, and so leaves out of Attributes.
        /// </summary>
        private static readonly string[] NamedAttributes =
        {
            AdAttributes.DISTINGUISHED_NAME, AdAttributes.USER_GUID, AdAttributes.OBJECT_CLASS, AdAttributes.OU,
            AdAttributes.SAM_ACCOUNT_NAME, AdAttributes.UPN_ACCOUNT_NAME, AdAttributes.GROUP_MEMBERSHIP
        };

        public UssAdObject()
        {
        }

        public UssAdObject(long domainId, Dictionary<string, string[]> ldapEntry)
        {
            // The case-insensitive copy lets a lookup match the key in any casing; two input keys
            // that differ only by case make this copy throw ArgumentException.
            var entry = new Dictionary<string, string[]>(ldapEntry, StringComparer.OrdinalIgnoreCase);
            DomainId = domainId;
            // First gives the first value, or null when the attribute is missing or has no values.
            DistinguishedName = First(entry, AdAttributes.DISTINGUISHED_NAME);
            ObjectGuid = First(entry, AdAttributes.USER_GUID);
            // A missing objectClass gives an empty array, not null.
            ObjectClass = entry.TryGetValue(AdAttributes.OBJECT_CLASS, out var classes) ? classes : new string[0];
            Ou = First(entry, AdAttributes.OU);
            SamAccountName = First(entry, AdAttributes.SAM_ACCOUNT_NAME);
            UserPrincipalName = First(entry, AdAttributes.UPN_ACCOUNT_NAME);
            Member = entry.TryGetValue(AdAttributes.GROUP_MEMBERSHIP, out var member) ? member : null;
            // The filter also ignores case, so no well-known attribute shows up twice; PhoneNumber
            // and Email stay unset here.
            Attributes = entry.Where(x => !NamedAttributes.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }

        public long DomainId { get; set; }
        public string DistinguishedName { get; set; }
        public string ObjectGuid { get; set; }
        public string[] ObjectClass { get; set; }
        public string Ou { get; set; }
        public string SamAccountName { get; set; }
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// The group's members; null when the entry had no plain member attribute.
        /// </summary>
        public string[] Member { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public AdObjectChangeType AdObjectChangeType { get; set; }
        public Dictionary<string, string[]> Attributes { get; set; }

        /// <summary>
        /// Equal when everything that is sent is equal; the change type doesn't count.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null Attributes counts as empty on either side; once the counts match, each key
            // must be found in the other dictionary with the same values in the same order.
            var other = obj as UssAdObject;
            return other != null && DomainId == other.DomainId && DistinguishedName == other.DistinguishedName &&
                   ObjectGuid == other.ObjectGuid && Ou == other.Ou && SamAccountName == other.SamAccountName &&
                   UserPrincipalName == other.UserPrincipalName && PhoneNumber == other.PhoneNumber && Email == other.Email &&
                   SameValues(ObjectClass, other.ObjectClass) && SameValues(Member, other.Member) &&
                   (Attributes ?? new Dictionary<string, string[]>()).Count == (other.Attributes ?? new Dictionary<string, string[]>()).Count &&
                   (Attributes ?? new Dictionary<string, string[]>()).All(x => other.Attributes.TryGetValue(x.Key, out var values) && SameValues(x.Value, values));
        }

        public override int GetHashCode()
        {
            // Uses only ObjectGuid, which Equals also compares, so equal objects always share a
            // hash; a null GUID hashes like "".
            return (ObjectGuid ?? "").GetHashCode();
        }

        private static string First(Dictionary<string, string[]> entry, string name)
        {
            return entry.TryGetValue(name, out var values) ? values.FirstOrDefault() : null;
        }

        private static bool SameValues(string[] first, string[] second)
        {
            // Order counts: {"a","b"} and {"b","a"} differ; null equals only null.
            return first == null ? second == null : second != null && first.SequenceEqual(second);
        }
    }
}
