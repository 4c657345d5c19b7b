/*
 * A WPF view model for managing stored account credentials and driving a connector service through
 * IAdConnectorCommunication. Accounts mirrors what the storage holds, and CurrentAccount holds the
 * entry being edited. Each command except Delete and SyncSettings goes through
 * RunCommandWithOutput, which opens or reuses a result console window, raises a running flag that
 * disables the can-execute checks, and clears that flag afterwards. Progress and status strings go
 * to the console's AccountsTestResult, and connector replies are compared with "SUCCESS".
 * ParentWindow must be set before CurrentAccount is assigned through its property, because the
 * setter clears the window's password box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaneTia.Aspects;
using QuaneTia.AdConnector;
using QuaneTia.Uss.AdConnectorSetupTool.Model;
using QuaneTia.Uss.AdConnectorSetupTool.View;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel.Common;
using Environment = System.Environment;


using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using QuaneTia.Uss.AdConnectorSetupTool.Services;

namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel
{
	[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = true)]
	public class UssAccountsViewModel : ObservableObject, IUssAccountsViewModel
	{
		private readonly IAdConnectorCommunication _wcfAdConnectorCommunication;

		/// <summary>
		/// Created on demand by GetResultConsoleWindowViewModel(true), and created again when the
		/// existing window's view model reports it is closed.
		/// </summary>
		private ResultConsoleWindow _resultConsoleWindow;
		private readonly IUssAccountStorage _accountStorage;
		private readonly IDialogService _dialogService;
		private readonly ISettings _syncSettings;

		private UssAccountViewModel _currentAccount;
		/// <summary>
		/// Set only for the duration of RunCommandWithOutput; the can-execute predicates read it so
		/// that commands stay disabled while one is running.
		/// </summary>
		private bool _isCommandRunning;
		private UssAccountViewModel _selectedAccount;
		private string _action;

		private readonly string _checkingNewCredentialsMessage;
		private readonly string _checkEventLogMessage;

		internal UssAccountsViewModel(IUssAccountStorage accountStorage,
									  IDialogService dialogService,
									  IAdConnectorCommunication wcfAdConnectorCommunication,
									  ISettings syncSettings)
		{
			// Both messages start with a newline so they begin on a new line after the previous
			// status text.
			_checkingNewCredentialsMessage = Environment.NewLine + "Checking USS credentials...";
			_checkEventLogMessage = Environment.NewLine + "Please check the AD Connect event log for AD sync results.";

			Accounts = new ObservableCollection<UssAccountViewModel>();
			_accountStorage = accountStorage;
			// This runs before the other fields are assigned, which works only because RefreshData
			// reads just _accountStorage and Accounts; _accountStorage must therefore be set
			// first.
			RefreshData(true);

			_wcfAdConnectorCommunication = wcfAdConnectorCommunication;
			// The field is assigned directly rather than through the property, so the setter,
			// which needs ParentWindow, does not run during construction.
			_currentAccount = new UssAccountViewModel(new UssAccount());
			_dialogService = dialogService;
			_syncSettings = syncSettings;
		}

		private const string Success = "SUCCESS";

		/// <summary>
		/// With force the list is always rebuilt from storage. Otherwise it is rebuilt only when
		/// AccountsChanged finds a different count or a missing name, so a changed password under
		/// an unchanged name leaves the list as it is.
		/// </summary>
		public void RefreshData(
			bool force)
		{
			var recreate = force;

			if (!recreate)
			{
				// a heuristic, but good enough
				var ussAccountViewModels = _accountStorage.GetAll().Select(user => new UssAccountViewModel(user));
				if (AccountsChanged(ussAccountViewModels))
				{
					recreate = true;
				}
			}
			
			if (recreate)
			{
				Accounts = new ObservableCollection<UssAccountViewModel>(
					from user in _accountStorage.GetAll() select new UssAccountViewModel(user));

				// Rebuilding replaces the collection instance, so bindings must be told; requery
				// is then forced because the Count-based predicates may now give a different
				// answer.
				RaisePropertyChanged("Accounts");
				CommandManager.InvalidateRequerySuggested();
			}
		}

		#region Properties

		public string Action
		{
			get { return _action; }
			set
			{
				_action = value;
				RaisePropertyChanged("Action");
			}
		}

		public UssAccountViewModel SelectedAccount
		{
			get { return _selectedAccount; }

			set
			{
				_selectedAccount = value;
				if (_selectedAccount != null)
				{
					// The selection is reloaded from storage by name, and its password is blanked
					// so a stored password never appears in the edit form.
					var selectedAccount = _accountStorage.GetAll().FirstOrDefault(account => account.Name == _selectedAccount?.Name);
					CurrentAccount = new UssAccountViewModel(selectedAccount) { Password = null };
				}
				else
				{
					CurrentAccount = new UssAccountViewModel(new UssAccount());
				}

				RaisePropertyChanged("SelectedAccount");
			}
		}

		public UssAccountViewModel CurrentAccount
		{
			get { return _currentAccount; }
			set
			{
				_currentAccount = value;
				// A null or empty password also clears ParentWindow's TextBoxPassword, keeping
				// that box in step with the new current account.
				if ((_currentAccount.Password == null) || (_currentAccount.Password.Length == 0))
				{
					ParentWindow.TextBoxPassword.Clear();
				}
		
				RaisePropertyChanged("CurrentAccount");
			}
		}

		public ObservableCollection<UssAccountViewModel> Accounts { get; private set; }
		public MainWindow ParentWindow { private get; set; }

		#endregion

		#region Commands
		
		public ICommand AddOrUpdateCommand
		{
			// Each read creates a new RelayCommand, and its predicate is evaluated whenever WPF
			// requeries commands.
			get { return new RelayCommand(async () => await AddOrUpdate(), IsAddOrUpdateEnabled); }
		}

		private async Task AddOrUpdate()
		{
			await RunCommandWithOutput(async () =>
			{
				try
				{
					string accountName = _currentAccount.Name;
					// Saves first. When AddOrUpdate returns false, the connector's cached copy is
					// removed before the new credentials are checked.
					if (!_accountStorage.AddOrUpdate(new UssAccount { Name = accountName, Password = _currentAccount.Password }))
					{
						// Need to delete the credentials on the connector 
						// since they were stored in cache and will therefore be out of sync
						_wcfAdConnectorCommunication.DeleteAccountInfo(accountName, false, true, false);
					}

					RefreshData(true);

					// A failed ping ends the command early, but the finally block still resets the
					// edit form.
					if (!await TestConnection())
					{
						return;
					}

					GetResultConsoleWindowViewModel(false).AccountsTestResult = _checkingNewCredentialsMessage;

					string connectorStatus = await ValidateCredentials(accountName);

					GetResultConsoleWindowViewModel(false).AccountsTestResult = _checkEventLogMessage;

					// Domain settings are refreshed only when the connector accepts the new
					// credentials.
					if (connectorStatus == Success)
					{
						await Task.Run(() => _wcfAdConnectorCommunication.RefreshDomainSettings());
					}
				}

				finally
				{
					// Runs on success, early return or exception, always leaving an empty form.
					CurrentAccount = new UssAccountViewModel(new UssAccount());
				}
			});
		}

		private bool IsAddOrUpdateEnabled()
		{
			// Side effect: every can-execute query also updates the Add/Update label.
			HandleActionButtonName();

			var isCommandNotRunning = _isCommandRunning == false;
			var isNameInput = !string.IsNullOrEmpty(_currentAccount?.Name);
			// A null password makes the lifted comparison false, so the button stays disabled.
			var isPasswordInput = _currentAccount?.Password?.Length > 0;

			return isCommandNotRunning && isNameInput && isPasswordInput;
		}

		public ICommand TestCommand
		{
			get { return new RelayCommand(async () => await Test(), IsTestEnabled); }
		}

		private async Task Test()
		{
			await RunCommandWithOutput(async () =>
			{
				if (!await TestConnection())
				{
					return;
				}

				GetResultConsoleWindowViewModel(false).AccountsTestResult = _checkingNewCredentialsMessage;

				var accounts = _accountStorage.GetAll().ToList();
				foreach (var account in accounts)
				{
					// Accounts are validated one after another, each awaited, and every account
					// reports its own "name: status" line.
					await ValidateCredentials(account.Name);
				}

				GetResultConsoleWindowViewModel(false).AccountsTestResult = _checkEventLogMessage;
			});
		}

		private async Task<bool> TestConnection()
		{
			GetResultConsoleWindowViewModel(false).AccountsTestResult = 
				"Checking connection to QuaneTia USS Cloud service...";

			try
			{
				string status = await Task.Run(() => _wcfAdConnectorCommunication.PingApi());
				GetResultConsoleWindowViewModel(false).AccountsTestResult = status;
				if (status != Success)
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				// A failure to reach the service is logged and shown as "ERROR", never rethrown,
				// so callers see only false.
				Trace.Error(ex.Message, Component.AdConnector);
				GetResultConsoleWindowViewModel(false).AccountsTestResult = "ERROR";
				return false;
			}

			return true;
		}

		private bool IsTestEnabled()
		{
			return (_isCommandRunning == false) &&
					_accountStorage.Count > 0;
		}

		public ICommand RefreshCommand
		{
			get { return new RelayCommand(async () => await Refresh(), IsRefreshEnabled); }
		}

		private async Task Refresh()
		{
			await RunCommandWithOutput(async () =>
			{
				GetResultConsoleWindowViewModel(false).AccountsTestResult = "Refreshing domain settings...";
				var status = await Task.Run(() => _wcfAdConnectorCommunication.RefreshDomainSettings());
				// "REQUEST SUPPRESSED" is treated like success, and both produce the same two-line
				// message.
				if ((status == Success) || (status == "REQUEST SUPPRESSED"))
				{
					GetResultConsoleWindowViewModel(false).AccountsTestResult = "Refresh of domain settings has been triggered.";
					GetResultConsoleWindowViewModel(false).AccountsTestResult = Environment.NewLine + "Please check the AD Connect event log for results.";
				}
				else
				{
					GetResultConsoleWindowViewModel(false).AccountsTestResult = status;
				}
			});
		}

		private bool IsRefreshEnabled()
		{
			return (_isCommandRunning == false) &&
					_accountStorage.Count > 0;
		}

		private bool IsAccountSelected()
		{
			return (SelectedAccount != null) && 
					_accountStorage.Count > 0;
		}

		public ICommand DeleteCommand
		{
			get { return new RelayCommand(Delete, IsDeleteEnabled); }
		}

		private void Delete()
		{
			var question = "Please confirm. Do you want to delete the credentials with username " +
							"\"" + SelectedAccount.Name + "\"?";

			var result = 
				_dialogService.ShowMessageBox(ParentWindow, question, "Delete USS Account", MessageBoxButton.OKCancel); 

			if (result == MessageBoxResult.OK)
			{
				// The name is copied into a local so that the background delete does not read
				// SelectedAccount after it is set to null two lines later.
				string selectedAccount = SelectedAccount.Name;
				_accountStorage.Delete(selectedAccount);
				// Not awaited: the dialog stays responsive, and the local list is rebuilt without
				// waiting for the connector.
				Task.Run(() => _wcfAdConnectorCommunication.DeleteAccountInfo(selectedAccount, true, true, true));
				RefreshData(true);
				SelectedAccount = null;
			}
		}

		private bool IsDeleteEnabled()
		{
			return (SelectedAccount != null) && 
					_accountStorage.Count > 0;
		}

		public ICommand SyncSettingsCommand
		{
			get { return new RelayCommand(async () => { await SyncSettingsAsync(); }, IsAccountSelected); }
		}

		private Task SyncSettingsAsync()
		{
			var syncSettingsDialog =
				new SyncSettingsDialog(_wcfAdConnectorCommunication, _syncSettings)
				{
					Owner = Application.Current.MainWindow,
					UserName = SelectedAccount.Name
				};

			// ShowDialog blocks until the modal dialog closes, so the refresh below sees whatever
			// the dialog stored.
			syncSettingsDialog.ShowDialog();
			RefreshData(false);
			// Everything above runs synchronously; the completed task only fits the async
			// RelayCommand lambda.
			return Task.FromResult<object>(null);
		}

		#endregion

		/// <summary>
		/// Compares by name only. For example, storage {a, b} against a list {a, c}: the counts
		/// match, but c is missing from storage, so the result is true. Duplicate names could hide
		/// a difference.
		/// </summary>
		private bool AccountsChanged(IEnumerable<UssAccountViewModel> accounts)
		{
			var result = false;
			var ussAccountViewModels = accounts as UssAccountViewModel[] ?? accounts.ToArray();
			if (ussAccountViewModels.Count() != Accounts.Count)
			{
				result = true;
			}
			else if (Accounts.Any(account => ussAccountViewModels.All(x => x.Name != account.Name)))
			{
				result = true;
			}
			return result;
		}

		private async Task RunCommandWithOutput(Func<Task> action)
		{
			// The window is prepared before the flag is set, so the first status write always
			// finds a view model.
			InitializeResultWindow();
			
			_isCommandRunning = true;
			try
			{
				await action();
			}
			finally
			{
				_isCommandRunning = false;
				// Forces the predicates to re-run now that _isCommandRunning is false again.
				CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// With false, no window is created, and null comes back when none exists. The command
		/// bodies call it with false and rely on InitializeResultWindow having run first.
		/// </summary>
		private ResultConsoleWindowViewModel GetResultConsoleWindowViewModel(bool createWindowIfNeeded = false)
		{
			var vm = (ResultConsoleWindowViewModel)_resultConsoleWindow?.DataContext;
			if (createWindowIfNeeded)
			{
				if ((_resultConsoleWindow == null) || vm?.IsClosed == true)
				{
					_resultConsoleWindow = new ResultConsoleWindow();
					_resultConsoleWindow.Show();
					vm = (ResultConsoleWindowViewModel)_resultConsoleWindow?.DataContext;
				}
			}
			return vm;
		}

		private void InitializeResultWindow()
		{
			GetResultConsoleWindowViewModel(true);
			// Clears the previous command's output before the new run starts writing.
			GetResultConsoleWindowViewModel().AccountsTestResult = string.Empty;
			
			if (_resultConsoleWindow.WindowState == WindowState.Minimized)
			{
				_resultConsoleWindow.WindowState = WindowState.Normal;
			}
			_resultConsoleWindow.Activate();
		}
		
		private async Task<string> ValidateCredentials(string accountName)
		{
			string connectorStatus = "ERROR";
			try
			{
				// The connector's cached entry is removed first, so the verify that follows checks
				// stored credentials rather than a cached copy.
				await Task.Run(() => _wcfAdConnectorCommunication.DeleteAccountInfo(accountName, false, true, false));
				connectorStatus = await Task.Run(() => _wcfAdConnectorCommunication.VerifyCredentials(accountName));
				return connectorStatus;
			}
			finally
			{
				// If either call throws, "ERROR" is still reported for this account before the
				// exception propagates to the caller.
				GetResultConsoleWindowViewModel(false).AccountsTestResult = $"{accountName}: {connectorStatus}";
			}
		}

		private void HandleActionButtonName()
		{
			var action = "Add";
			// The label reads "Update" exactly when the typed name matches a stored account name,
			// which matches how AddOrUpdate treats that name.
			if (_currentAccount != null && 
				_accountStorage.GetAll().Any(account => account.Name == _currentAccount.Name))
			{
				action = "Update";
			}
			
			Action = action;
		}
	}
}
