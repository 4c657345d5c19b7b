/*
 * A search result labelled PagedSearch that adds a PagedResultCode status: done, more, error or
 * partial result.
 */
using System.DirectoryServices.Protocols;

namespace QuaneTia.CommonUtils.Ad
{
    public class PagedSearchResult<T> : LdapSearchResult<T>
    {
        public PagedSearchResult(string baseDn, string filter) : base("PagedSearch", baseDn, filter)
        { }

        public PagedResultCode PagedResultCode { get; set; }
    }

    public enum PagedResultCode
    {
        SearchDone,
        SearchMore,
        Error,
        PartialResult
    }
}
