namespace QuaneTia.Uss.AdConnectorSetupTool.Model
{
	using System.Security;

	/// <summary>
	/// The uss account model
	/// </summary>
	public class UssAccount : IUssAccount
	{
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; set; }

		/// <summary>
		/// Kept as a SecureString; an empty one is refused when stored.
		/// </summary>
		public SecureString Password { get; set; }

		/// <summary>
		/// Null when the account has no id yet.
		/// </summary>
		public long? AccountId { get; set; }
	}
}
