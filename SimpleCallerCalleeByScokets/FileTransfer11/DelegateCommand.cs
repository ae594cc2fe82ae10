/*
 * An ICommand built from delegates. CanExecute is false when no execute action was given and true
 * when no predicate was given. Listeners learn of changes only when RaiseCanExecuteChanged is
 * called.
 */
using System;
using System.Windows.Input;

namespace FileTransfer11
{
    public class DelegateCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        public DelegateCommand(Action<object> execute)
              : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute,
                               Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #region ICommand Members
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Without an action, Execute would throw, so the command reports itself as disabled.
            if (_execute == null) return false;
            if (_canExecute == null) return true;
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
