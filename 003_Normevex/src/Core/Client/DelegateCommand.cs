using System;
using System.Windows.Input;

namespace Normevex.Core.Client
{
    /// <summary>
    /// A command built from a can-execute test and an action taking the command parameter as T.
    /// A parameter that is not a T reaches both as default(T).
    /// </summary>
    public class DelegateCommand<T> : ISaveCommand
    {
        private readonly Func<T, bool> canExecute;

        private readonly Action<T> execute;

        private event EventHandler changed;

        public DelegateCommand(Func<T, bool> canExecute, Action<T> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        /// <summary>
        /// A command that can always execute.
        /// </summary>
        public DelegateCommand(Action<T> execute) : this(_ => true, execute)
        {
        }

        public string Extension { get; set; }

        /// <summary>
        /// Raised by <see cref="Changed"/> and whenever WPF requeries its commands.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                changed += value;
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                changed -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(Cast(parameter));
        }

        public void Execute(object parameter)
        {
            execute(Cast(parameter));
        }

        /// <summary>
        /// Tells bound controls to ask CanExecute again.
        /// </summary>
        public void Changed()
        {
            changed?.Invoke(this, EventArgs.Empty);
        }

        private static T Cast(object parameter)
        {
            return parameter is T value ? value : default(T);
        }
    }
}
