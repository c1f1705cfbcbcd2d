/*
 * Wraps a delegate as an ICommand: Execute passes the command parameter to it, and CanExecute
 * always returns true.
 */
using System;
using System.Windows.Input;

namespace CYMEVIA.Diagnostics.ViewModel
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _action;

        public RelayCommand(Action<object> action)
        {
            this._action = action;
        }

        public RelayCommand(Action action)
        {
            // Adapts a parameterless action by discarding the command parameter.
            this._action = (anything) =>
                {
                    action();
                };
        } 

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _action(parameter);
        }

        /// <summary>
        /// Lets derived classes notify listeners, and does nothing when none are attached.
        /// </summary>
        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
