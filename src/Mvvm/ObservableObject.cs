/*
 * MVVM helpers for WPF bindings: a base class that raises property-change notifications, and
 * synchronous and asynchronous ICommand wrappers around delegates. Both commands hook
 * CanExecuteChanged to CommandManager.RequerySuggested. WPF therefore re-queries them after input
 * changes or a call to InvalidateRequerySuggested, not per command instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Torsario.Launcher.Mvvm;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Writes the field and raises PropertyChanged only when the value differs under the default
    /// equality comparer. The return value tells the caller whether anything changed, for example
    /// to raise notifications for dependent properties.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Func<object, bool> _canExecute;

    public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter; a null canExecute stays
    /// null, so CanExecute returns true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool> canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object, System.Threading.Tasks.Task> _execute;
    private readonly Func<object, bool> _canExecute;
    /// <summary>
    /// True from the start of a run until its task completes or throws.
    /// </summary>
    private bool _isRunning;

    public AsyncRelayCommand(Func<System.Threading.Tasks.Task> execute, Func<bool> canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public AsyncRelayCommand(Func<object, System.Threading.Tasks.Task> execute, Func<object, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Reports false while a run is in progress, so bound controls are disabled and repeated
    /// invocations are ignored.
    /// </summary>
    public bool CanExecute(object parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// async void because ICommand.Execute returns void; an exception from the delegate is rethrown
    /// on the synchronization context, not to any caller.
    /// </summary>
    public async void Execute(object parameter)
    {
        if (!CanExecute(parameter)) return;
        _isRunning = true;
        // Re-query at once so bound controls see the running state; the finally block clears it
        // even when the delegate throws.
        CommandManager.InvalidateRequerySuggested();
        try { await _execute(parameter); }
        finally
        {
            _isRunning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
