/*
 * Builds the main window's view model from services taken out of the current Unity container and
 * makes it the DataContext. It also handles window events: text edits reach the bound source at
 * once, the account box makes AddBtn the default button while it has focus, closing shuts the
 * application down, and each activation refreshes the view model's data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Unity;
using QuaneTia.Uss.AdConnectorSetupTool.Unity;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel;

namespace QuaneTia.Uss.AdConnectorSetupTool.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private UssAccountsViewModel ViewModel
        {
            // Null whenever DataContext holds something other than a UssAccountsViewModel.
            get { return DataContext as UssAccountsViewModel; }
        }

        public MainWindow()
        {
            InitializeComponent();
            var container = UnityConfig.GetCurrentContainer();
            // The communication service is resolved by the registration name
            // "WcfAdConnectorCommunication", so a registration under that exact name is required.
            var viewModel = new UssAccountsViewModel(container.Resolve<Model.IUssAccountStorage>(),
                container.Resolve<Services.IDialogService>(),
                container.Resolve<QuaneTia.Uss.ConnectorCommon.Wcf.Interface.IAdConnectorCommunication>(
                    "WcfAdConnectorCommunication"),
                container.Resolve<QuaneTia.AdConnector.ISettings>()
            );
            viewModel.ParentWindow = this;
            DataContext = viewModel;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Updates the source on every text change instead of waiting for the binding's own
            // trigger; the expression is null when Text is unbound.
            var binding = ((TextBox) sender).GetBindingExpression(TextBox.TextProperty);
            if(binding != null)
                binding.UpdateSource();
        }

        private void CloseBtn_OnClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void TextBoxAccount_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // While the account box has focus, pressing Enter activates AddBtn.
            AddBtn.IsDefault = true;
        }

        private void TextBoxAccount_OnLostFocus(object sender, RoutedEventArgs e)
        {
            AddBtn.IsDefault = false;
        }

        private void MainWindow_OnActivated(object sender, EventArgs e)
        {
            // Runs each time the window is activated, so data is reloaded whenever the user
            // returns to it.
            ViewModel.RefreshData(false);
        }
    }
}
