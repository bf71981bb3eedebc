using System;
using System.Windows.Input;

namespace App.Licensing
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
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
            // A null parameter is only accepted when T can hold null; for a value type the cast
            // below would throw, so the command reports itself as disabled instead.
            if (parameter == null)
            {
                if (default(T) != null)
                {
                    return false;
                }
            }
            return _canExecute == null || _canExecute((T)parameter);
        }

        /// <summary>
        /// Exceptions from the action are logged and swallowed so a failing binding never brings
        /// down the WPF dispatcher.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                _execute((T)parameter);
            }
            catch (Exception ex)
            {
                Logger.Log(Localization.Messages.HD(), ex);
            }
        }

        public void InvalidateRequery()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
