using System.Windows.Input;

namespace TranscribeApp.Desktop.Pages;

/// <summary>Minimal ICommand over an action — for view-local commands that
/// don't belong on a view-model (key bindings, overlay wiring).</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _run;

    public RelayCommand(Action run) => _run = run;

    /// <summary>
    /// CanExecute is always true, so the event never needs raising and add and remove are empty.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _run();
}
