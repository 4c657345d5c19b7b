 /*
  * Declares what a WPF view binds to when managing accounts: a collection of account view models,
  * a selected and a current one, commands for the view, and change notification through
  * PropertyChanged. OutputEventHandler types events that carry a text message.
  */
 using QuaneTia.Uss.AdConnectorSetupTool.Model;
 using QuaneTia.Uss.AdConnectorSetupTool.Services;
 using QuaneTia.Uss.AdConnectorSetupTool.View;
 using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
 using System.Collections.ObjectModel;
 using System.ComponentModel;
 using System.ServiceModel;
 using System.Windows.Input;
 
 namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel
 {
     #region delegates
     public delegate void OutputEventHandler(object sender, string message);
     #endregion
 
     public interface IUssAccountsViewModel
     {
         
         void RefreshData(bool force);
         UssAccountViewModel SelectedAccount { get; set; }
         UssAccountViewModel CurrentAccount { get; set; }
         ObservableCollection<UssAccountViewModel> Accounts { get; }
         /// <summary>
         /// Set-only, so callers can hand over the owning window but cannot read it back.
         /// </summary>
         MainWindow ParentWindow { set; }
 
         ICommand AddOrUpdateCommand { get; }
         ICommand TestCommand { get; }
         ICommand RefreshCommand { get; }
         ICommand DeleteCommand { get; }
         ICommand SyncSettingsCommand { get; }
         
         event PropertyChangedEventHandler PropertyChanged;
     }
 }
