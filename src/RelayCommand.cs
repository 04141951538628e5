/*
 * Adapts two delegates to WPF's ICommand. Execute and CanExecute call them directly, and
 * CanExecuteChanged subscriptions go to CommandManager.RequerySuggested, so WPF re-queries
 * CanExecute on its own.
 */
using System;
using System.Windows.Input;

namespace Dravonix
{
    /// <summary>
    /// Команда, передающая вызов делегатам
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _Execute;
        private readonly Predicate<object> _CanExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _Execute = execute;
            _CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// There is no null check here, so a canExecute predicate must always be supplied.
        /// </summary>
        public bool CanExecute(object parameter) => _CanExecute(parameter);

        public void Execute(object parameter) => _Execute(parameter);
    }
}
