using System;

namespace QuaneTia.Aspects
{
    /// <summary>
    /// Member-level trace aspect. Declared only: no weaver runs, so members log through inline Trace calls.
    /// </summary>
    [Serializable]
    public abstract class TraceBaseAttribute : Attribute
    {
        protected TraceBaseAttribute(params string[] parametersToTrace)
        {
        }

        public string MessageFormat { get; set; }
    }

    /// <summary>
    /// Class-level trace aspect with the trace state its members use. Declared only, like TraceBaseAttribute.
    /// </summary>
    [Serializable]
    public abstract class TraceClassBaseAttribute : Attribute
    {
        protected TraceClassBaseAttribute(bool enabled, TraceStateBase state)
        {
        }
    }

    /// <summary>
    /// Marks a member whose exceptions the aspect reports. Declared only.
    /// </summary>
    [Serializable]
    public class ExceptionAspectAttribute : Attribute
    {
        public string MessageText { get; set; }
    }
}
