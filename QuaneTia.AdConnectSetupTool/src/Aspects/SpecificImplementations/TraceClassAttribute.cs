namespace QuaneTia.Aspects.SpecificImplementations
{
	using System;

	/// <summary>
	/// Adds tracing logic on the class level.
	/// Specific overrides can be made on member level using the 'Trace' attribute.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
	internal class TraceClassAttribute : TraceClassBaseAttribute
	{
		/// <summary>
		/// Traces every member of the type through a fresh TraceState, so log lines go through the
		/// connector's own logger.
		/// </summary>
		public TraceClassAttribute(bool enabled)
			: base(enabled, new TraceState())
		{
		}

		/// <summary>
		/// Lets a caller supply its own trace state instead of the default one.
		/// </summary>
		public TraceClassAttribute(bool enabled, TraceStateBase state)
			: base(enabled, state)
		{
		}
	}
}
