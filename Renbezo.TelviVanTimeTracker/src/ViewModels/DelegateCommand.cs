/*
 * Wraps an action and an optional predicate as an ICommand. Without a predicate the command can
 * always execute. CanExecuteChanged fires only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace Renbezo.TelviVanTimeTracker.ViewModels
{
  public class DelegateCommand : ICommand
  {
    readonly Predicate<object> canExecute;

    readonly Action<object> execute;

    public DelegateCommand(Action<object> execute)
      : this(execute, null)
    {
    }

    public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
    {
      this.execute = execute;
      this.canExecute = canExecute;
    }

    public bool CanExecute(object parameter)
    {
      return canExecute == null || canExecute(parameter);
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter)
    {
      // Does not consult CanExecute; that check is left to the caller.
      this.execute(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
      if (CanExecuteChanged != null)
      {
        CanExecuteChanged(this, EventArgs.Empty);
      }
    }
  }
}
