// Stand-in for the SDM UI foundation's MVVM helpers (not served here): property change
// notification, a command, fire-and-forget work that logs its failure, and the visual tone of a
// log entry.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SDM.Core.Abstractions;

namespace SDM.UI.Foundation.Mvvm
{
    /// <summary>
    /// Gives view models change notification that skips equal values, a delegate command that runs
    /// when no predicate is given, fire-and-forget work whose exception goes to a host-set log, and
    /// a log tone picked from the level or from exception text.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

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

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public static class AsyncUi
    {
        /// <summary>Where failures go; the host sets it.</summary>
        public static ILogService? Log { get; set; }

        public static async void FireAndForget(Func<Task> work, string name)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                Log?.Error($"{name} failed: {ex.Message}", ex);
            }
        }
    }

    public enum LogVisualTone
    {
        Normal,
        Warning,
        Error,
    }

    public static class LogVisualToneResolver
    {
        public static LogVisualTone Resolve(string? level, string? text)
        {
            if (IsAny(level, "Error", "Fatal", "Critical")
                || (text is not null && (text.Contains("Exception", StringComparison.OrdinalIgnoreCase) || text.Contains("异常", StringComparison.Ordinal))))
            {
                return LogVisualTone.Error;
            }
            return IsAny(level, "Warn", "Warning") ? LogVisualTone.Warning : LogVisualTone.Normal;
        }

        private static bool IsAny(string? level, params string[] names)
            => names.Any(name => string.Equals(level?.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }
}
