/*
 * Holds a domain's controllers in a lock-guarded set, along with the currently preferred
 * controller. Adding and enumerating take the same lock. Enumeration walks a copy of the set, so
 * adds made during iteration do not disturb it.
 */
using System.Collections.Generic;
using QuaneTia.CommonUtils.Interfaces;

namespace QuaneTia.CommonUtils.Ad
{
    public class DomainData : IDomainData
    {
        private readonly HashSet<IDomainControllerData> _domainControllerDataCollection;

        private readonly object _dcLock;

        public DomainData(string domainName, string distinguishedName)
        {
            _dcLock = new object();
            _domainControllerDataCollection = new HashSet<IDomainControllerData>();
            DomainName = domainName;
            DistinguishedName = distinguishedName;
        }

        public string DomainName { get; private set; }

        public string DistinguishedName { get; private set; }

        public IDomainControllerData PreferableDomainControllerData { get; set; }

        public void AddDomainController(IDomainControllerData domainControllerData)
        {
            lock (_dcLock)
            {
                // Duplicates are ignored, as judged by the elements' Equals and GetHashCode, which
                // compare Fqdn for DomainControllerData.
                _domainControllerDataCollection.Add(domainControllerData);   
            }
        }

        public IDomainData Clone()
        {
            // This is a shallow copy: the clone shares the controller set and lock with the
            // original, so adds through either appear in both, and only the preferred controller
            // can differ.
            return (IDomainData)MemberwiseClone();
        }

        public IEnumerator<IDomainControllerData> GetEnumerator()
        {
            lock (_dcLock)
            {
                return new HashSet<IDomainControllerData>(_domainControllerDataCollection).GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
