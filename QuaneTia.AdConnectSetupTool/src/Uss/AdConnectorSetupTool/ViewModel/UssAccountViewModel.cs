/*
 * Wraps an IUssAccount model for data binding. Name and Password read straight from the model, and
 * setting either writes to the model first, then raises a change notification so bound views
 * refresh.
 */
using System.Reflection;
using System.Security;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel.Common;
using QuaneTia.Uss.AdConnectorSetupTool.Model;

namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel
{
    /// <summary>
    /// View model of account user controls
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = true)]
    public class UssAccountViewModel : ObservableObject
    {
        /// <summary>
        /// Every property goes through this model, so changes made to it elsewhere show on the next
        /// get but raise no notification here.
        /// </summary>
        private readonly IUssAccount _accountModel;

        /// <summary>
        /// View model of account user controls
        /// </summary>
        public UssAccountViewModel(IUssAccount accountModel)
        {
            _accountModel = accountModel;
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get { return _accountModel.Name; }
            set
            {
                _accountModel.Name = value;
                // Raised after the model is updated, so a view that re-reads the property gets the
                // new value.
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public SecureString Password
        {
            get { return _accountModel.Password; }
            set
            {
                _accountModel.Password = value;
                RaisePropertyChanged();
            }
        }
    }
}
