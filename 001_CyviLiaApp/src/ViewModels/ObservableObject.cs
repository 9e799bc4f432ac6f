/*
 * Base class for change notification. Setters call SetProperty and use its return value to decide
 * whether to raise notifications for dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyviLia.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    protected ObservableObject()
    {
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Equal values leave the field untouched and raise nothing. The property name defaults to the
    /// calling member's name.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
