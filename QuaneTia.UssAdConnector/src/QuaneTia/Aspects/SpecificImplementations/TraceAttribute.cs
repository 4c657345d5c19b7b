/*
 * Member-level tracing aspect for constructors, methods and properties that hands its list of
 * parameter names to the base class. PostSharp must apply the class-level trace aspect before it.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

namespace QuaneTia.Aspects.SpecificImplementations
{
    /// <summary>
    /// Adds tracing logic on the member level.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, Inherited= false)]
    [AspectTypeDependency(AspectDependencyAction.Require, AspectDependencyPosition.Before, typeof(TraceClassBaseAttribute))]
    [AspectDescription("Adds tracing logic on the member level.")]
    internal class TraceAttribute : TraceBaseAttribute
    {
        /// <summary>
        /// Called with no arguments, the base receives an empty array rather than null.
        /// </summary>
        public TraceAttribute(params string[] parametersToTrace)
            : base(parametersToTrace)
        {
        }
    }
}
