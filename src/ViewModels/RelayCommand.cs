/*
 * Wraps a synchronous action as an always-enabled command; the Action overload discards the
 * parameter. The CanExecuteChanged accessors ignore subscribers, because the state never changes.
 */
using System.Windows.Input;

namespace BrareRix.ViewModels;

/// <summary>
/// Always executable; the Action&lt;object?&gt; form receives the command parameter.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute())
    {
    }

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
