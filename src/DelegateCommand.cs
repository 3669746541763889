/*
 * An ICommand that forwards Execute to a stored action and CanExecute to an optional predicate.
 * The command parameter is ignored for CanExecute.
 */
using System;

namespace FenreNix
{
    /// <summary>
    /// DelegateCommand which uses delegation instead of inheritance for convenience
    /// </summary>
    public class DelegateCommand : System.Windows.Input.ICommand
    {

        /// <summary>
        /// Subscriptions go to CommandManager.RequerySuggested, so WPF re-queries CanExecute when
        /// its command manager suggests it, not when this class signals.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }


        public Action<object> CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public DelegateCommand(Action<object> commandAction) : this(commandAction, null)
        {
        }

        public DelegateCommand(Action<object> commandAction, Func<bool> canExecuteFunc)
        {
            CommandAction = commandAction;
            CanExecuteFunc = canExecuteFunc;
        }

        public void Execute(object parameter)
        {
            CommandAction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always executable.
            return CanExecuteFunc == null || CanExecuteFunc();
        }
    }
}
