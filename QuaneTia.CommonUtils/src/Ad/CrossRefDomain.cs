/*
 * Pairs a domain's NetBIOS name with its distinguished name, and is visible only inside this
 * assembly.
 */
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.String;
using System.DirectoryServices.Protocols;

namespace QuaneTia.CommonUtils.Ad
{
    internal class CrossRefDomain
    {

        public string NetBiosName { get;set; }

        public string DistinguishedName { get;set; }
    }
}
