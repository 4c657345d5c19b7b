/*
 * Trace state backed by NLog. Loggers come from QuanetiaLogger by name, and each message is laid
 * out as prefix and member signature in padded, tab-separated columns, optionally followed by
 * trace info.
 */
using System;
using NLog;
using QuaneTia.Aspects.SpecificImplementations;

namespace QuaneTia.Aspects.SpecificImplementations
{
    [Serializable]
    internal class TraceState : TraceStateBase
    {
        protected override NLog.ILogger CreateLogger(string name = null)
        {
            return QuanetiaLogger.GetLogger(name);
        }

        protected override string CreateDefaultFormatString(string traceType, string prefix, string component, string traceInfo)
        {
            // Columns are left-aligned and padded but not truncated: the prefix "Enter" becomes
            // "Enter" plus five spaces, then a tab and the signature padded to 50 characters.
            string formatString = string.Format("{0,-10}\t{1,-50}", prefix, base.MemberSignature);
            
            // Null or empty trace info leaves no trailing ": " separator.
            if (!string.IsNullOrEmpty(traceInfo))
            {
                formatString = formatString + "\t: " + traceInfo;
            }

            return formatString;
        }
    }
}
