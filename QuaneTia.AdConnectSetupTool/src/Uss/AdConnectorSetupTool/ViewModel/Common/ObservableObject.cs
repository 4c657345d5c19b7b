using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel.Common
{
    /// <summary>
    /// Base of the view models: tells bindings that a property changed.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Without a name, the calling property's name is used.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
