namespace QuaneTia.Uss.AdConnectorSetupTool.Model
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using QuaneTia.AdConnector;
	using QuaneTia.Aspects.SpecificImplementations;
	using QuaneTia.Uss.ConnectorCommon.Models;

	/// <summary>
	/// The uss account storage
	/// </summary>
	/// <seealso cref="QuaneTia.Uss.AdConnectorSetupTool.Model.IUssAccountStorage" />
	public class UssAccountStorage : IUssAccountStorage
	{
		#region Fields

		/// <summary>
		/// The accounts list
		/// </summary>
		private readonly Dictionary<string, AccountToken> _accounts;

		/// <summary>
		/// The settings
		/// </summary>
		private readonly ISettings _settings;

		#endregion

		#region Constructors and Destructors

		[Trace]
		internal UssAccountStorage(ISettings settings)
		{
			// Names are matched without regard to case, so "Admin" and "admin" are the same
			// account.
			_accounts = new Dictionary<string, AccountToken>(StringComparer.OrdinalIgnoreCase);
			// Without given settings, a new InstanceSettings is used.
			_settings = settings ?? new InstanceSettings();
		}

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Gets all.
		/// </summary>
		/// <returns></returns>
		[Trace]
		public IEnumerable<IUssAccount> GetAll()
		{
			// Reloads from settings each time, so the cache matches stored tokens and Count is
			// only current after this call.
			_accounts.Clear();
			var tokens = _settings.USS.UssAccounts.Default.Token?.Select(x => new AccountToken(x));
			if (tokens != null)
			{
				foreach (var ussAccount in tokens)
				{
					// Add throws if two stored tokens share a user name, case ignored.
					_accounts.Add(ussAccount.UserName, ussAccount);
				}
			}

			// Deferred query over the cache; a later reload or change alters what an unread result
			// yields.
			return _accounts.Select(
				x =>
				new UssAccount { Name = x.Key, Password = x.Value.Password, AccountId = x.Value.AccountId });
		}

		/// <summary>
		/// Gets the count.
		/// </summary>
		/// <value>
		/// The count.
		/// </value>
		[Trace]
		public int Count => _accounts.Count;

		/// <summary>
		/// Exists the specified account name.
		/// </summary>
		/// <param name="accountName">Name of the account.</param>
		/// <returns></returns>
		[Trace]
		public bool Exists(string accountName)
		{
			return _accounts.ContainsKey(accountName);
		}

		/// <summary>
		/// Deletes the specified account name.
		/// </summary>
		/// <param name="accountName">Name of the account.</param>
		[Trace]
		public void Delete(string accountName)
		{
			if (Exists(accountName))
			{
				var account = _accounts[accountName];
				// The matching domain entry is keyed by the id as text, and is only removed when
				// an id exists.
				if (account.AccountId.HasValue && _settings.UssAccountDomains.AccountNames.HasItem(account.AccountId.ToString()))
				{
					_settings.UssAccountDomains.AccountNames.RemoveItem(account.AccountId.ToString());
				}
				_accounts.Remove(accountName);

				SaveTokens();
			}
		}

		/// <summary>
		/// The add or update
		/// </summary>
		/// <param name="ussAccount">
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		[Trace]
		public bool AddOrUpdate(IUssAccount ussAccount)
		{
			var result = true;

			// A null password throws here before the rule check.
			if (string.IsNullOrEmpty(ussAccount.Name) || ussAccount.Password.Length == 0)
			{
				throw new Exception("Account name or password incorrect");
			}

			if (Exists(ussAccount.Name))
			{
				_accounts[ussAccount.Name] = new AccountToken(ussAccount.Name, ussAccount.Password, ussAccount.AccountId);
				// False means an existing account was replaced rather than added.
				result = false;
			}
			else
			{
				_accounts.Add(
					ussAccount.Name,
					new AccountToken(ussAccount.Name, ussAccount.Password, ussAccount.AccountId));
			}

			SaveTokens();

			return result;
		}
		#endregion

		#region Methods
		[Trace]
		private void SaveTokens()
		{
			// Overwrites the whole stored token list with the cache, so accounts not loaded first
			// would be lost.
			_settings.USS.UssAccounts.Default.Token = _accounts.Select(x => x.Value.ToSecureString()).ToArray();
		}
		#endregion
	}
}
