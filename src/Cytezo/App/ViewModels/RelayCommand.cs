using System.Windows.Input;

namespace Cytezo.App.ViewModels;

/// <summary>A command over two delegates. The view model calls <see cref="Raise"/> when what
/// <c>canExecute</c> reads has changed.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    private EventHandler? _changed;

    // WPF also asks again on its own (focus, input), for commands the view model never raises.
    public event EventHandler? CanExecuteChanged
    {
        add { _changed += value; CommandManager.RequerySuggested += value; }
        remove { _changed -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void Raise() => _changed?.Invoke(this, EventArgs.Empty);
}
