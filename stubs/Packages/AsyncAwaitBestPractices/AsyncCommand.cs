// Stands in for the AsyncAwaitBestPractices package: AsyncCommand (AsyncAwaitBestPractices.MVVM).
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM
{
    /// <summary>
    /// An ICommand that starts an async method and does not wait for it.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly Action<Exception> _onException;
        private readonly bool _continueOnCapturedContext;

        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _onException = onException;
            _continueOnCapturedContext = continueOnCapturedContext;
        }

        /// <summary>
        /// Never raised: nothing here changes whether the command can run.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute().SafeFireAndForget(_onException, _continueOnCapturedContext);
    }
}
