/*
 * Wraps a delegate as an ICommand for WPF bindings. A null predicate makes the command always
 * executable, and bound controls re-query CanExecute whenever WPF's CommandManager suggests it.
 */
using System;
using System.Windows.Input;

namespace MovieMaker.MVVM
{
    /// <summary>
    /// Relay command over an action and an optional predicate.
    /// </summary>
    public class CommandBase : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Func<object, bool> m_canExecute;

        public CommandBase(Action<object> execute) : this(execute, null)
        {
        }

        public CommandBase(Action<object> execute, Func<object, bool> canExecute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
            m_canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return m_canExecute == null || m_canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Runs the action without checking CanExecute, so code that calls Execute directly
            // must check CanExecute itself.
            m_execute(parameter);
        }
    }
}
