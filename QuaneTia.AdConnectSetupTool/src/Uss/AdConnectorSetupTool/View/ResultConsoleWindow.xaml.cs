/*
 * A WPF window that sets a new ResultConsoleWindowViewModel as its data context and, once closed,
 * sets that view model's IsClosed flag so any holder of it can see the window is gone.
 */
using System;
using System.Windows;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel;

namespace QuaneTia.Uss.AdConnectorSetupTool.View
{
    /// <summary>
    /// Interaction logic for ResultConsoleWindow.xaml
    /// </summary>
    public partial class ResultConsoleWindow : Window
    {
        public ResultConsoleWindow()
        {
            InitializeComponent();
            DataContext = new ResultConsoleWindowViewModel();
        }

        private void ResultConsoleWindow_OnClosed(object sender, EventArgs e)
        {
            ((ResultConsoleWindowViewModel) DataContext).IsClosed = true;
        }
    }
}
