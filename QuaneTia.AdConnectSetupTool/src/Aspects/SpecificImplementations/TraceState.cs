namespace QuaneTia.Aspects.SpecificImplementations
{
	using System;

	using NLog;

	/// <summary>
	/// This state class holds some data and manages the traceing.
	/// </summary>
	[Serializable]
	internal class TraceState : TraceStateBase
	{
		#region Methods

		/// <summary>
		/// A null name is passed straight on to the connector logger.
		/// </summary>
		protected override ILogger CreateLogger(string name = null)
		{
			return QuanetiaLogger.GetLogger(name);
		}

		/// <summary>
		/// Creates the default format string.
		/// </summary>
		/// <param name="traceType">The trace type.</param>
		/// <param name="prefix">The prefix.</param>
		/// <param name="component">The component.</param>
		/// <param name="traceInfo">The trace info.</param>
		/// <returns>
		/// A string with format options and the trace info.
		/// </returns>
		protected override string CreateDefaultFormatString(
			string traceType,
			string prefix,
			string component,
			string traceInfo)
		{
			// Pads the prefix to 10 and the member signature to 50 characters, so tab-separated
			// log columns line up.
			var result = string.Format("{0,-10}\t{1,-50}", prefix, this.MemberSignature);

			// Empty or null trace info adds nothing, leaving no dangling separator.
			if (!string.IsNullOrEmpty(traceInfo))
			{
				result += "\t: " + traceInfo;
			}

			return result;
		}

		#endregion
	}
}
