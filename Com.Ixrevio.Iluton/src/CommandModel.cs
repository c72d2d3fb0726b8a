using System;
using System.Windows.Input;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Class CommandModel.
    /// </summary>
    /// <seealso cref="System.Windows.Input.ICommand" />
    public class CommandModel : ICommand
    {
        /// <summary>
        /// Only one of the two actions is set, depending on which constructor ran.
        /// </summary>
        private Action<object> _actionWithParameter;
        private Action _action;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandModel"/> class.
        /// </summary>
        /// <param name="action">The action.</param>
        public CommandModel(Action<object> action)
        {
            _actionWithParameter = action;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandModel"/> class.
        /// </summary>
        /// <param name="action">The action.</param>
        public CommandModel(Action action)
        {
            _action = action;
        }
        /// <summary>
        /// Occurs when [can execute changed].
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        /// <returns>true if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object parameter)
        {
            // Always executable, and CanExecuteChanged is never raised, so bound controls stay
            // enabled.
            return true;
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public void Execute(object parameter)
        {
            // The parameterless form ignores the command parameter.
            if (_actionWithParameter != null) _actionWithParameter.Invoke(parameter);
            if (_action != null) _action.Invoke();
        }
    }
}
