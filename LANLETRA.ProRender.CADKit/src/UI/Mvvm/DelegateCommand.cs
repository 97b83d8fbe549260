using System;
using System.Windows.Input;

namespace LANLETRA.ProRender.CADKit.UI.Mvvm
{
    /// <summary>
    /// ICommand that runs an action. It can always execute, so CanExecuteChanged is never raised.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
