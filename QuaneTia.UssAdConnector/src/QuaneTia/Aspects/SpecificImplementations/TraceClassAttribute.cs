using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

namespace QuaneTia.Aspects.SpecificImplementations
{
    /// <summary>
    /// Adds tracing logic on the class level.
    /// Specific overrides can be made on member level using the 'Trace' attribute.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    [AspectDescription("Adds tracing logic on the class level. Specific overrides can be made on member level using the 'Trace' attribute.")]
    internal class TraceClassAttribute : TraceClassBaseAttribute
    {
        /// <summary>
        /// Uses a new TraceState, so entries go through the product logger with the padded line
        /// format.
        /// </summary>
        public TraceClassAttribute(bool enabled)
            : base(enabled, new TraceState() )
        {
        }

        /// <summary>
        /// Lets a caller supply its own trace state to change how entries are logged or formatted.
        /// The state travels with the serialized aspect, so it must stay serializable.
        /// </summary>
        public TraceClassAttribute(bool enabled, TraceStateBase state)
            : base(enabled, state)
        {
        }
    }
}
