/*
 * Wraps a value of any type together with a checked flag for binding, and setting either property
 * raises PropertyChanged with that property's name, while both constructors assign the fields
 * directly and raise nothing.
 */
using System.ComponentModel;
using System.Reflection;

namespace QuaneTia.Uss.AdConnectorSetupTool.View
{
    [Obfuscation(Exclude = true, StripAfterObfuscation = true)]
    public class CheckedListItem<T> : INotifyPropertyChanged
    {
        private bool isChecked;
        private T item;

        public event PropertyChangedEventHandler PropertyChanged;

        // default ctor
        public CheckedListItem()
        {
        }

        public CheckedListItem(T item, bool isChecked = false)
        {
            this.item = item;
            this.isChecked = isChecked;
        }

        public T Item
        {
            get
            {
                return item;
            }

            set
            {
                item = value;
                // The event is raised on every assignment, even when the new value equals the old
                // one, and nothing is raised while there are no subscribers.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Item"));
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }

            set
            {
                isChecked = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }
    }
}
