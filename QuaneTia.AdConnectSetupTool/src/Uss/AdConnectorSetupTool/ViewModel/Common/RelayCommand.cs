/*
 * Wraps delegates as a WPF ICommand. Both Action constructors chain to the Action<object> one, so
 * Execute always goes through _execute, and CanExecute asks _canExecute when one was given.
 */
using System;
using System.Windows.Input;

namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel.Common
{
    /// <summary>
    /// A command that runs a delegate; whether it can run is asked again whenever WPF re-queries commands.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// The command parameter is dropped here, so a parameterless action never sees what the
        /// binding passes.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute)
            : this(parameter => execute(), canExecute)
        {
        }

        public RelayCommand(Action<object> execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF decides when
            // CanExecute is asked again; nothing in this class raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a canExecute delegate the command can always run.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
