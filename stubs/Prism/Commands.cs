// Stand-in for Prism.Commands (Prism 9): the two command types the view models create. As in
// Prism, a command with no can-execute delegate can always run, and the generic one casts its
// parameter to T.
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _executeMethod;

        public DelegateCommand(Action executeMethod) => _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _executeMethod();
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _executeMethod;

        public DelegateCommand(Action<T> executeMethod) => _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _executeMethod((T)parameter);
    }
}
