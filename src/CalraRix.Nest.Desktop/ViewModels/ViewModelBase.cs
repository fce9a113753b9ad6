/*
 * Base for the view models. SetField stores a new value and raises PropertyChanged with the
 * calling property's name. When the value equals the current one it does nothing and returns
 * false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalraRix.Nest.Desktop.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
