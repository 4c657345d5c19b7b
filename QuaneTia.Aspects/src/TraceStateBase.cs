/*
 * Turns trace events into NLog entries. Inline calls from Trace and the method entry, exit and
 * exception callbacks all end in one Logger.Log call. Each line is built by
 * CreateDefaultFormatString, and derived states can override that method and CreateLogger to
 * change the line format and the logger. The logger is created on first use and is not serialized.
 */
using System;
using NLog;
using PostSharp.Aspects;

namespace QuaneTia.Aspects
{
    /// <summary>
    /// Records trace events through an NLog logger. Derived states choose the logger and the line format.
    /// </summary>
    [Serializable]
    public class TraceStateBase : ITraceState
    {
        /// <summary>
        /// The logger is left out of serialization, so a deserialized state starts with null and
        /// gets a fresh logger through the Logger property.
        /// </summary>
        [NonSerialized]
        private ILogger _logger;

        /// <summary>
        /// Signature of the member whose entry, exit or exception was traced last.
        /// </summary>
        protected string MemberSignature { get; private set; }

        private ILogger Logger
        {
            // CreateLogger is called without a name, so by default the product logger is used.
            get { return _logger ?? (_logger = CreateLogger()); }
        }

        protected virtual ILogger CreateLogger(string name = null)
        {
            return QuanetiaLogger.GetLogger(name);
        }

        protected virtual string CreateDefaultFormatString(string traceType, string prefix, string component, string traceInfo)
        {
            // Only prefix, component and traceInfo are joined, separated by tabs. An inline Info
            // call for AdConnector with "done" gives "Info\tAD Connector\tdone". A null component
            // or traceInfo becomes an empty field.
            return string.Format("{0}\t{1}\t{2}", prefix, component, traceInfo);
        }

        public void OnInlineDebugTrace(Component component, Func<string> messageFunc)
        {
            Log(LogLevel.Debug, component, messageFunc);
        }

        public void OnInlineInfoTrace(Component component, Func<string> messageFunc)
        {
            Log(LogLevel.Info, component, messageFunc);
        }

        public void OnInlineWarnTrace(Component component, Func<string> messageFunc)
        {
            Log(LogLevel.Warn, component, messageFunc);
        }

        public void OnInlineErrorTrace(Component component, Func<string> messageFunc)
        {
            Log(LogLevel.Error, component, messageFunc);
        }

        public void OnMethodEntry(MethodExecutionArgs args)
        {
            LogMethod(args, LogLevel.Trace, "Enter", null);
        }

        public void OnMethodExit(MethodExecutionArgs args)
        {
            LogMethod(args, LogLevel.Trace, "Exit", null);
        }

        public void OnMethodException(MethodExecutionArgs args)
        {
            LogMethod(args, LogLevel.Error, "Exception", args.Exception?.Message);
        }

        private void Log(LogLevel level, Component component, Func<string> messageFunc)
        {
            // The level is checked first, so messageFunc and DisplayName run only when the entry
            // will actually be written.
            if (Logger.IsEnabled(level))
            {
                Logger.Log(level, CreateDefaultFormatString("Inline", level.Name, component.DisplayName(), messageFunc()));
            }
        }

        private void LogMethod(MethodExecutionArgs args, LogLevel level, string prefix, string traceInfo)
        {
            // The signature is recorded before the level check, so it is updated even when Trace
            // or Error output is switched off. A method without a declaring type gives ".Name",
            // and a missing method gives null.
            MemberSignature = args.Method == null ? null : args.Method.DeclaringType?.FullName + "." + args.Method.Name;
            if (Logger.IsEnabled(level))
            {
                // Method lines have no component, so an exit line reads "Exit\t\t", and an
                // exception line ends with the exception message.
                Logger.Log(level, CreateDefaultFormatString("Method", prefix, null, traceInfo));
            }
        }
    }
}
