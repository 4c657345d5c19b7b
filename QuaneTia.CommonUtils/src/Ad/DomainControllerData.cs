using System;
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.String;

namespace QuaneTia.CommonUtils.Ad
{
    public class DomainControllerData : IDomainControllerData
    {
        /// <summary>
        /// The Fqdn of the Domain controller
        /// </summary>
        public string Fqdn { get; set; }

        /// <summary>
        /// The Default naming context of the domain the domain controller belongs to
        /// </summary>
        public string DefaultNamingContext { get; set; }

        /// <summary>
        /// The dsServiceName of the domain Controller
        /// </summary>
        public string DsServerName { get; set; }

        /// <summary>
        /// The invocationId of the domain Controller
        /// </summary>
        public Guid InvocationId { get; set; }

        public long HighestCommittedUsn { get; set; }

        /// <summary>
        /// the number of ms that were required to connect to the DC 
        /// </summary>
        public long ConnectionTime { get; set; }

        /// <summary>
        /// Hash and equality both use Fqdn alone, so two entries for the same host count as one in
        /// a HashSet even when their USN or timing differ. Fqdn comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        public override int GetHashCode()
        {
            return string.IsNullOrEmpty(Fqdn) ? 0 : Fqdn.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var profile = obj as DomainControllerData;
            // Only another DomainControllerData can be equal. A different IDomainControllerData
            // implementation with the same Fqdn is not.
            return profile != null && profile.Fqdn == Fqdn;
        }

        /// <summary>
        /// This hides object.Equals(object, object). Two nulls are equal, and a null first argument
        /// never reaches the instance Equals.
        /// </summary>
        public static bool Equals(object obj1, object obj2)
        {
            if (obj1 == null)
                return (obj2 == null);

            return obj1.Equals(obj2);
        }

        /// <summary>
        /// This goes through the static Equals, so comparing with null does not throw.
        /// </summary>
        public static bool operator ==(DomainControllerData obj1, DomainControllerData obj2)
        {
            return Equals(obj1, obj2);
        }

        public static bool operator !=(DomainControllerData obj1, DomainControllerData obj2)
        {
            return !Equals(obj1, obj2);
        }
    }
}
