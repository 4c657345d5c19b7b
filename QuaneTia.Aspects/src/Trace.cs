/*
 * Static front for inline logging. Every level has a string overload and a Func<string> overload,
 * and the string one folds into the Func one. Each call then goes to the trace state of the
 * calling thread, which builds the log line.
 */
using System;

namespace QuaneTia.Aspects
{
    /// <summary>
    /// Inline tracing: each call goes to the current thread's trace state, which logs it through NLog.
    /// </summary>
    public static class Trace
    {
        /// <summary>
        /// The factory runs once on each thread, so every thread gets its own TraceStateBase and
        /// its own lazily created logger and MemberSignature.
        /// </summary>
        private static readonly ThreadLocal<ITraceState> State = new ThreadLocal<ITraceState>(() => new TraceStateBase());

        public static void Debug(string message, Component component = Component.AdConnector)
        {
            // The message is wrapped in a lambda so both overloads share one path. Callers of the
            // Func overload can put off building an expensive message, because TraceStateBase.Log
            // invokes it only when the level is enabled.
            Debug(() => message, component);
        }

        public static void Debug(Func<string> messageFunc, Component component = Component.AdConnector)
        {
            // The component defaults to AdConnector, so calls from AD Connect code must pass
            // Component.AdConnect to be labelled as such.
            State.Value.OnInlineDebugTrace(component, messageFunc);
        }

        public static void Info(string message, Component component = Component.AdConnector)
        {
            Info(() => message, component);
        }

        public static void Info(Func<string> messageFunc, Component component = Component.AdConnector)
        {
            State.Value.OnInlineInfoTrace(component, messageFunc);
        }

        public static void Warn(string message, Component component = Component.AdConnector)
        {
            Warn(() => message, component);
        }

        public static void Warn(Func<string> messageFunc, Component component = Component.AdConnector)
        {
            State.Value.OnInlineWarnTrace(component, messageFunc);
        }

        public static void Error(string message, Component component = Component.AdConnector)
        {
            Error(() => message, component);
        }

        public static void Error(Func<string> messageFunc, Component component = Component.AdConnector)
        {
            State.Value.OnInlineErrorTrace(component, messageFunc);
        }
    }
}
