namespace QuaneTia.Aspects.SpecificImplementations
{
	using System;

	using PostSharp.Aspects.Dependencies;

	/// <summary>
	/// Adds tracing logic on the member level.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property,
		Inherited = false)]
	[AspectTypeDependency(AspectDependencyAction.Require, AspectDependencyPosition.Before, typeof(TraceClassBaseAttribute))]
	internal class TraceAttribute : TraceBaseAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TraceAttribute" /> class.
		/// </summary>
		/// <param name="parametersToTrace">
		/// A collection of parameter names that should be additionally traced in tue enter and exit methods.
		/// These parameteres, but not defined in a target member will cause an exception during compile time.
		/// </param>
		public TraceAttribute(params string[] parametersToTrace)
			: base(parametersToTrace)
		{
		}
	}
}
