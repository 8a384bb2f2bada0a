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

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
