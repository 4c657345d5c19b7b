/*
 * Declares the hooks a trace state implements: inline traces at four levels, each taking a
 * component and a delegate that builds the message, plus method entry, exit and exception
 * callbacks receiving PostSharp execution arguments.
 */
using System;
using PostSharp.Aspects;

namespace QuaneTia.Aspects
{
    interface ITraceState
    {
        void OnInlineDebugTrace(Component component, Func<String> messageFunc);
        void OnInlineInfoTrace(Component component, Func<String> messageFunc);
        void OnInlineWarnTrace(Component component, Func<String> messageFunc);
        void OnInlineErrorTrace(Component component, Func<String> messageFunc);
        void OnMethodEntry(MethodExecutionArgs args);
        void OnMethodExit(MethodExecutionArgs args);
        void OnMethodException(MethodExecutionArgs args);
    }
}
