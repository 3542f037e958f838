// Stand-in for Prism 5's Microsoft.Practices.Prism.Commands: delegate-backed ICommand implementations.
using System;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        protected DelegateCommandBase(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? (_ => true);
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public bool CanExecute(object parameter) => _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod) : this(executeMethod, null) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(executeMethod == null ? null : new Action<object>(_ => executeMethod()),
                   canExecuteMethod == null ? null : new Func<object, bool>(_ => canExecuteMethod())) { }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null) { }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(executeMethod == null ? null : new Action<object>(p => executeMethod(Cast(p))),
                   canExecuteMethod == null ? null : new Func<object, bool>(p => canExecuteMethod(Cast(p)))) { }

        private static T Cast(object parameter) => parameter == null ? default(T) : (T)parameter;
    }
}
