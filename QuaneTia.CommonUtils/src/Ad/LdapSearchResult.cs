/*
 * Collects the outcome of an LDAP search as a tree: each node has its own items, warnings,
 * exceptions and result code, plus child results in InnerSearchResults. The All* properties walk
 * the tree recursively. LdapResultCode falls back to a child's code when the node's own code fails
 * the AdUtils check.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace QuaneTia.CommonUtils.Ad
{
    public class LdapSearchResult<T>
    {
        private readonly List<Exception> _exceptions = new List<Exception>();

        /// <summary>
        /// Starts as OperationsError, so a node whose code is never set reports that value.
        /// </summary>
        private ResultCode _ldapResultCode = ResultCode.OperationsError;

        private readonly List<T> _items = new List<T>();

        private readonly List<string> _warnings = new List<string>();

        public List<LdapSearchResult<T>> InnerSearchResults { get; } = new List<LdapSearchResult<T>>();

        public LdapSearchResult(string searchMethod, string baseDn, string filter)
        {
            SearchMethod = searchMethod;
            BaseDn = baseDn;
            Filter = filter;
        }

        /// <summary>
        /// Returns the recursive union of this node's items and all descendants' items,
        /// de-duplicated through a HashSet using T's equality; the list follows the set's order,
        /// not the order of the searches.
        /// </summary>
        public List<T> AllItems
        {
            get
            {
                var itemSet = new HashSet<T>();
                foreach (var innerItem in _items) itemSet.Add(innerItem);
                foreach (var innerResult in InnerSearchResults) foreach (var innerItem in innerResult.AllItems) itemSet.Add(innerItem);
                return itemSet.ToList();
            }
        }

        internal string SearchMethod { get; private set; }

        internal string Filter { get; private set; }

        internal string BaseDn { get; private set; }

        /// <summary>
        /// Returns the live list, so callers add to it directly.
        /// </summary>
        public List<T> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Lists this node's warnings first, then each child's in order, depth-first, keeping
        /// duplicates.
        /// </summary>
        public List<string> AllWarnings
        {
            get
            {
                var returnList = new List<string>();
                returnList.AddRange(_warnings);
                foreach (var innerResult in InnerSearchResults) returnList.AddRange(innerResult.AllWarnings);
                return returnList;
            }
        }

        public List<Exception> Exceptions
        {
            get { return _exceptions; }
        }

        public List<Exception> AllExceptions
        {
            get
            {
                var returnList = new List<Exception>();
                returnList.AddRange(_exceptions);
                foreach (var innerResult in InnerSearchResults) returnList.AddRange(innerResult.AllExceptions);
                return returnList;
            }
        }

        /// <summary>
        /// If this node's own code fails the check, the first child whose code passes is returned
        /// instead; if no child passes, the node's own code is returned.
        /// </summary>
        public ResultCode LdapResultCode
        {
            get
            {
                if (!AdUtils.CheckSearchResponseResultCode(_ldapResultCode))
                {
                    foreach (var innerResult in InnerSearchResults)
                    {
                        if (AdUtils.CheckSearchResponseResultCode(innerResult.LdapResultCode))
                        {
                            return innerResult.LdapResultCode;
                        }
                    }
                }
                return _ldapResultCode;
            }
            set { _ldapResultCode = value; }
        }
    }
}
