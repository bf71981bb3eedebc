using System;
using System.Windows.Input;

namespace App.Licensing
{
    public class RelayCommand<T0> : ICommand
    {
        private readonly Action<T0> _execute;
        private readonly Func<T0, bool> _canExecute;

        public RelayCommand(Action<T0> execute, Func<T0, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(Localization.Messages.Hc());
            _canExecute = canExecute;
        }

        /// <summary>
        /// Subscriptions go to CommandManager.RequerySuggested, which holds handlers weakly, so the
        /// subscriber must keep its own reference alive.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null parameter is only accepted when T0 can hold null; for a value type the cast
            // below would throw, so the command reports itself as disabled instead.
            if (parameter == null)
            {
                if (default(T0) != null)
                {
                    return false;
                }
            }
            return _canExecute == null || _canExecute((T0)parameter);
        }

        /// <summary>
        /// Exceptions from the action are logged and swallowed so a failing binding never brings
        /// down the WPF dispatcher.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                _execute((T0)parameter);
            }
            catch (Exception ex)
            {
                Logger.A(Localization.Messages.HD(), ex);
            }
        }

        public void InvalidateRequery()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
