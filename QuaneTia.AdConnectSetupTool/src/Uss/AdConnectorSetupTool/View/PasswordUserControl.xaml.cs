using System.Windows;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel;

namespace QuaneTia.Uss.AdConnectorSetupTool.View
{
    /// <summary>
    /// Password box whose typed password reaches the current account of the view model as a SecureString.
    /// </summary>
    public partial class PasswordUserControl
    {
        public PasswordUserControl()
        {
            InitializeComponent();
        }

        public void Clear()
        {
            PasswordBox.Clear();
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as IUssAccountsViewModel;
            if (viewModel?.CurrentAccount != null)
            {
                viewModel.CurrentAccount.Password = PasswordBox.SecurePassword;
            }
        }
    }
}
