/*
 * Base class for bindable view models. SetProperty stores a value and raises PropertyChanged only
 * when the default equality comparer sees a change, and it returns whether a change happened.
 * OnPropertyChanged lets subclasses announce derived properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZALDEREL.Checklist.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
