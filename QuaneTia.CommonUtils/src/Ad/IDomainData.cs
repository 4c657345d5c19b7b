/*
 * An enumerable collection of a domain's controllers that can be added to and cloned, and that
 * holds a preferred controller.
 */
using System.Collections.Generic;
using QuaneTia.CommonUtils.Interfaces;

namespace QuaneTia.CommonUtils.Ad
{
    public interface IDomainData : IEnumerable<IDomainControllerData>, ICloneable<IDomainData>
    {
        IDomainControllerData PreferableDomainControllerData { get; set; }
        void AddDomainController(IDomainControllerData domainControllerData);
    }
}
