/*
 * Provides the change-notification base used by every model and the command types used to bind
 * view actions. SetProperty stores a value and raises PropertyChanged only on a real change. It
 * returns whether it did, so setters can announce dependent values. The RelayCommand types wrap
 * delegates and rely on WPF's CommandManager to prompt CanExecute re-checks instead of raising
 * their own event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace KsaRestaurantPos.Wpf.Common
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the type's default equality, so setting the same string or number again raises
            // nothing and returns false.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Adapts parameterless delegates by ignoring the command parameter.
        /// </summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers join CommandManager.RequerySuggested, which WPF raises on focus and input
            // changes, so bound controls re-check CanExecute without manual calls.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate, the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object? parameter) => _execute(parameter);
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T>? _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // A null parameter for a value-type T is replaced by default(T), such as 0 for int,
            // before the predicate runs.
            if (parameter == null && typeof(T).IsValueType)
                return _canExecute?.Invoke(default!) ?? true;
            return _canExecute == null || _canExecute((T)parameter!);
        }

        public void Execute(object? parameter)
        {
            // A null parameter for a value-type T runs with default(T), as CanExecute checks it.
            _execute(parameter == null && typeof(T).IsValueType ? default! : (T)parameter!);
        }
    }
}
