/*
 * Wraps the base AD utility class so that the result of the extended LDAP search is also written
 * to the debug trace. The constructor only passes every connection setting on to the base class.
 * LdapSearchEx hides the base method with `new` rather than overriding it, so the tracing happens
 * only when callers hold a reference of the wrapper type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.Protocols;
using QuaneTia.Aspects;
using QuaneTia.Aspects.SpecificImplementations;
using QuaneTia.CommonUtils.Ad;

namespace QuaneTia.Uss.AdConnector
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506")]
	internal class AdUtilsWrapper : AdUtils
	{
		[Trace]
		public AdUtilsWrapper(string server, string domain, string user, string password, int ldapPort, int ldapsPort, TimeSpan ldapTimeout, bool useSSL = false)
			: base(server, domain, user, password, ldapPort, ldapsPort, ldapTimeout, useSSL)
		{
		}

		[Trace]
		public new List<Dictionary<string, string[]>> LdapSearchEx(LdapConnection ldapConnection,
															   string baseDn, string filter, SearchScope scope, Func<SearchResultAttributeCollection, bool> resultFilter,
															   Func<string[], SearchResultEntry, Dictionary<string, string[]>> attributeResult, string[] attributes,
															   bool returnLinkRangeAttribute = true, bool searchDeleted = false)
		{
			// All arguments are forwarded unchanged, and the result list is returned as it came
			// back, after being traced.
			var retval = base.LdapSearchEx(ldapConnection, baseDn, filter, scope, resultFilter, attributeResult, attributes, returnLinkRangeAttribute, searchDeleted);
			// The conversion is passed as a lambda, so Trace.Debug decides whether the formatting
			// of the objects runs at all.
			Trace.Debug(() => TraceHelper.RawAdObjsToString(retval));
			return retval;
		}

	}
}
