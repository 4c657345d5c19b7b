 /*
  * Declares how to show a WPF message box over an owner window; only the text is required.
  */
 using System.Windows;
 
 namespace QuaneTia.Uss.AdConnectorSetupTool.Services
 {
     public interface IDialogService
     {
         MessageBoxResult ShowMessageBox(Window owner, string messageBoxText, string caption = null, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None);
     }
 }
