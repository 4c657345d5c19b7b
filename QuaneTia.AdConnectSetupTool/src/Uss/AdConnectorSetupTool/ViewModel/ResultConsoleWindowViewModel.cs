/*
 * Holds the text shown in a result console window and whether that window has closed. Assigning
 * AccountsTestResult appends rather than replaces, and the close command sets IsClosed after
 * closing the window.
 */
using System;
using System.Reflection;
using System.Windows;
using QuaneTia.Aspects;
using System.Windows.Input;
using QuaneTia.Uss.AdConnectorSetupTool.ViewModel.Common;

namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel
{
    [Obfuscation(Exclude = true, StripAfterObfuscation = true)]
    public class ResultConsoleWindowViewModel : ObservableObject
    {
        private string _accountsTestResult;
        private bool _isClosed;

        public ResultConsoleWindowViewModel()
        {
            _accountsTestResult = string.Empty;

            this.IsClosed = false;
        }

        public ICommand CloseCommand
        {
            get
            {
                // Each read of this property builds a new RelayCommand, and every one of them
                // calls Close.
                return new RelayCommand(this.Close);
            }
        }

        public string AccountsTestResult
        {
            get
            {
                return this._accountsTestResult;
            }

            set
            {
                string appended = value;
                Trace.Debug(() => @"AccountTestResult = " + appended);
                // A non-empty value adds one line, so assigning "a" then "b" gives "a" and "b"
                // each followed by Environment.NewLine, while assigning an empty string clears all
                // text.
                if (appended.Length > 0)
                {
                    this._accountsTestResult += appended + Environment.NewLine;
                }
                else
                {
                    this._accountsTestResult = string.Empty;
                }

                this.RaisePropertyChanged("AccountsTestResult");
            }
        }

        public bool IsClosed
        {
            get
            {
                return this._isClosed;
            }

            set
            {
                this._isClosed = value;
                this.RaisePropertyChanged("IsClosed");
            }
        }

        private void Close(object obj)
        {
            (obj as Window)?.Close();
            this.IsClosed = true;
        }
    }
}
