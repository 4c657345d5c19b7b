/*
 * A dialog for choosing which Active Directory domains are synced for one account. When it loads,
 * it strips the system menu from its title bar. It then fetches the account's domains on a
 * background task and fills Domains with check items whose initial state comes from the stored
 * settings. Checking an item or the sync-all box enables Save. Save writes the account id into the
 * matching stored token, stores the sync-all flag and the checked domain ids under that id, and
 * then asks the connector to act on them. _accountId, set by the background task, links these
 * steps: before it is set, Save does nothing and the settings readers return defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using QuaneTia.AdConnector;
using QuaneTia.Uss.AdConnectorSetupTool.Services;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;

namespace QuaneTia.Uss.AdConnectorSetupTool.View
{
    /// <summary>
    /// Interaction logic for SyncSettingsDialog.xaml
    /// </summary>
    public partial class SyncSettingsDialog : Window
    {
        /// <summary>
        /// OnLoad uses these Win32 style index and bit values to clear the system menu, which also
        /// removes the title-bar close box.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        private readonly ISettings _settings;
        private readonly IAdConnectorCommunication _adConnectorCommunication;
        /// <summary>
        /// Stays null until PopulateDomainList receives a domain collection, so a failed or
        /// unfinished load leaves nothing to save.
        /// </summary>
        private string _accountId;

        /// <summary>
        /// The UI binds to this list through DataContext = this; each item's PropertyChanged is
        /// hooked to enable Save.
        /// </summary>
        public ObservableCollection<CheckedListItem<WcfDomain>> Domains { get; set; }
        /// <summary>
        /// Read by PopulateDomainList when the window loads and by Save, so it must be set before
        /// the dialog is shown.
        /// </summary>
        public string UserName { get; set; }

        internal SyncSettingsDialog(IAdConnectorCommunication wcfAdConnectorCommunication, ISettings settings)
        {
            InitializeComponent();

            Domains = new ObservableCollection<CheckedListItem<WcfDomain>>();

            DataContext = this;
            _settings = settings;
            _adConnectorCommunication = wcfAdConnectorCommunication;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes saves then closes, No closes without saving, and Cancel or any other result
            // leaves the dialog open.
            if (HasDataChanged())
            {
                var dialogService = new DialogService();
                var result = dialogService.ShowMessageBox(this, "Do you want to save your changes?",
                    "Save Changes?", MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    Save();
                    Close();
                }

                if (result == MessageBoxResult.No)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
            // Stays disabled until a domain item or the sync-all box changes again.
            SaveButton.IsEnabled = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Save()
        {
            // With no account id there is no settings entry to key on, so nothing is written.
            if (string.IsNullOrWhiteSpace(_accountId))
            {
                return;
            }

            //check if username already exists
            long accountIdAsLong;
            // The token update runs only for numeric ids; e.g. "1234" becomes 1234 and is written
            // into the token whose user name matches UserName ignoring case. Domain settings below
            // are saved either way.
            if (long.TryParse(_accountId, out accountIdAsLong))
            {
                // Two tokens whose user names differ only by case would make ToDictionary throw.
                var accountTokens = _settings.USS.UssAccounts.Default.Token?
                    .Select(x => new AccountToken(x))
                    .ToDictionary(x => x.UserName, StringComparer.OrdinalIgnoreCase);

                if (accountTokens != null && accountTokens.ContainsKey(UserName))
                {
                    var existingAccount = accountTokens[UserName];
                    // The token list is rewritten only when the stored id is missing or different.
                    if (!existingAccount.AccountId.HasValue || existingAccount.AccountId != accountIdAsLong)
                    {
                        existingAccount.AccountId = accountIdAsLong;
                        accountTokens[UserName] = existingAccount;
                        // Every token is serialized again and the whole array replaced, since the
                        // setting holds the array and not single entries.
                        _settings.USS.UssAccounts.Default.Token = accountTokens.Select(x => x.Value.ToSecureString()).ToArray();
                    }
                }
            }

            // The indexer builds the entry for any account id, so an account with no stored
            // domain settings yet gets its entry here.
            _settings.UssAccountDomains.AccountNames[_accountId].SyncAllDomains = chbSyncAllDomains.IsChecked ?? false;

            // Only checked items are stored, in list order; unchecked domains are dropped from the
            // setting.
            var domainIds = Domains.Where(i => i.IsChecked).Select(x => x.Item.Id).ToList();
            _settings.UssAccountDomains.AccountNames[_accountId].Domains = domainIds.ToArray();

            // Branches on the value just saved: sync-all refreshes the connector's domain
            // settings, otherwise DeleteAccountInfo is called for UserName.
            if (_settings.UssAccountDomains.AccountNames[_accountId].SyncAllDomains)
            {
                _adConnectorCommunication.RefreshDomainSettings();
            }
            else
            {
                _adConnectorCommunication.DeleteAccountInfo(UserName, true, true, true);
            }
        }

        #region other controls event handlers

        private void OnSyncAllDomains_Click(object sender, RoutedEventArgs e)
        {
            // `!` on a bool? keeps null, so checked gives false (list disabled), unchecked gives
            // true, and indeterminate falls to `?? true`.
            lstDomains.IsEnabled = !chbSyncAllDomains.IsChecked ?? true;
            SaveButton.IsEnabled = true;
        }

        #endregion

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // The handle exists by Loaded, so the style can be read, changed and written back
            // here.
            var interopWindow = new WindowInteropHelper(this);
            var hWnd = interopWindow.Handle;

            var value = GetWindowLong(hWnd, GWL_STYLE);
            SetWindowLong(hWnd, GWL_STYLE, (value & ~WS_SYSMENU));

            PopulateDomainList();
        }

        /// <summary>
        /// The included flag sets the initial check; subscribing makes later check changes enable
        /// Save.
        /// </summary>
        private void AddDomainToAvailableDomainsList(WcfDomain domain, bool included = false)
        {
            var listItem = new CheckedListItem<WcfDomain>(domain, included);
            listItem.PropertyChanged += OnListDataChanged;
            Domains.Add(listItem);
        }

        /// <summary>
        /// Handlers are removed before clearing so discarded items no longer hold a reference to
        /// this dialog.
        /// </summary>
        private void ClearAvailableDomainsList()
        {
            foreach (var domain in Domains)
            {
                domain.PropertyChanged -= OnListDataChanged;
            }
            Domains.Clear();
        }

        private void OnListDataChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            SaveButton.IsEnabled = true;
        }

        /// <summary>
        /// Keeps the list and the sync-all box opposite: an enabled list means sync-all is
        /// unchecked.
        /// </summary>
        private void EnableAvailableDomainsList(bool enable)
        {
            lstDomains.IsEnabled = enable;
            chbSyncAllDomains.IsChecked = !enable;
        }

        /// <summary>
        /// Called from the background task, so the message box and Close are marshalled to the UI
        /// thread.
        /// </summary>
        private void HandleNoDomainError()
        {
            Dispatcher.Invoke(() =>
            {
                var dialogService = new DialogService();
                dialogService.ShowMessageBox(this, "No account was found", "Account Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            });
        }

        private void HandleGetDomainError(Exception ex)
        {
            // A FaultException with code name "AuthenticationException" gets the credentials
            // message; every other exception, faults included, gets the connection message. Both
            // close the dialog.
            var faultEx = ex as FaultException;
            if (faultEx != null && faultEx.Code.Name == "AuthenticationException")
            {
                Dispatcher.Invoke(() =>
                {
                    var dialogService = new DialogService();
                    dialogService.ShowMessageBox(this, "The credentials of the selected account are invalid", "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    var dialogService = new DialogService();
                    dialogService.ShowMessageBox(this,
                        "No connection to the QuaneTia AD Connect. Please make sure the service is running.",
                        "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                });
            }
        }

        private void PopulateDomainList()
        {
            // Set on the UI thread; the ContinueWith clears it after the task ends, whether it
            // returned early, completed or faulted.
            BusyIndicator.IsBusy = true;

            Task.Run(() =>
            {
                WcfDomainCollection domainCollection;
                try
                {
                    // Runs off the UI thread so the window stays responsive during the service
                    // call; a null result means no account.
                    domainCollection = _adConnectorCommunication.GetDomains(UserName);
                    if (domainCollection == null)
                    {
                        HandleNoDomainError();
                        return;
                    }
                }
                catch (Exception e)
                {
                    HandleGetDomainError(e);
                    return;
                }
                // Assigned before GetDomainsToBeSynced so that the stored selection is read for
                // this account.
                _accountId = domainCollection.AccountId;

                Dispatcher.Invoke(() =>
                {
                    Title = $"{Title} for account: {domainCollection.AccountName}";
                });

                // Stored settings are read on the worker thread; all list changes then happen in
                // one UI-thread call.
                var domainsToBeSynced = GetDomainsToBeSynced();

                Dispatcher.Invoke(() =>
                {
                    ClearAvailableDomainsList();
                    if (domainCollection != null)
                    {
                        foreach (var domain in domainCollection.Domains)
                        {
                            // Example: stored ids ["a","c"] and fetched domains a, b, c leave a
                            // and c checked and b unchecked.
                            var included = domainsToBeSynced.Contains(domain.Id);
                            AddDomainToAvailableDomainsList(domain, included);
                        }
                    }

                    // A stored sync-all of true disables the list and checks the box; a missing
                    // entry gives false and enables the list.
                    EnableAvailableDomainsList(!GetSyncAllDomains());
                });
            }).ContinueWith(t => Dispatcher.Invoke(() => BusyIndicator.IsBusy = false));
        }

        /// <summary>
        /// Compares the current UI with stored settings and returns true on the first difference.
        /// An indeterminate box (null) differs from either stored bool. Example: stored [a] with a
        /// unchecked returns true. Stored ids absent from the fetched list are not compared.
        /// </summary>
        private bool HasDataChanged()
        {
            var domainsToBeSynced = GetDomainsToBeSynced();

            if (GetSyncAllDomains() != chbSyncAllDomains.IsChecked)
            {
                return true;
            }

            foreach (var domain in Domains)
            {
                if (domain.IsChecked)
                {
                    if (!domainsToBeSynced.Contains(domain.Item.Id))
                    {
                        return true;
                    }
                }
                else
                {
                    if (domainsToBeSynced.Contains(domain.Item.Id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// False when no account id is known yet or the settings have no entry for it.
        /// </summary>
        private bool GetSyncAllDomains()
        {
            var syncAllDomains = false;
            if (!string.IsNullOrWhiteSpace(_accountId) &&
                _settings.UssAccountDomains.AccountNames[_accountId] != null)
            {
                syncAllDomains = _settings.UssAccountDomains.AccountNames[_accountId].SyncAllDomains;
            }
            return syncAllDomains;
        }

        /// <summary>
        /// Returns a fresh list, empty when nothing is known or stored, so callers cannot alter the
        /// settings through it.
        /// </summary>
        private IList<string> GetDomainsToBeSynced()
        {
            var domainsToBeSynced = new List<string>();
            if (!string.IsNullOrWhiteSpace(_accountId) &&
                _settings.UssAccountDomains.AccountNames[_accountId] != null)
            {
                if (_settings.UssAccountDomains.AccountNames[_accountId].Domains != null)
                {
                    domainsToBeSynced = _settings.UssAccountDomains.AccountNames[_accountId].Domains.ToList();
                }
                else
                {
                    domainsToBeSynced = new List<string>();
                }
            }
            return domainsToBeSynced;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    }
}
