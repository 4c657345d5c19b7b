using System.Windows;

namespace QuaneTia.Uss.AdConnectorSetupTool.Services
{
    /// <summary>
    /// Default implementation of IDialogService
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Shows a MessageBox
        /// </summary>
        /// <param name="owner">Owner window</param>
        /// <param name="messageBoxText">Text to display</param>
        /// <param name="caption">caption for the message box title</param>
        /// <param name="buttons">MessageBoxButton enumeration</param>
        /// <param name="icon">MessageBoxImage enumeration</param>
        /// <param name="defaultResult">MessageBoxResult enumeration</param>
        public MessageBoxResult ShowMessageBox(Window owner, string messageBoxText, string caption = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            // With a null caption the box shows no title text; a None default result leaves the
            // platform to pick the default button.
            return MessageBox.Show(owner, messageBoxText, caption, buttons, icon, defaultResult);
        }
    }
}
