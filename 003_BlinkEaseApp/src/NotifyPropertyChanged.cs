/*
 * Base class that raises PropertyChanged from a setter, naming the calling property by default.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BlinkEase.App;

[Obsolete("This is deprecated. Use ObservableObject and ObservableProperty from community toolkit instead")]
public class NotifyPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Equal values leave the field untouched and raise nothing; the return value tells the
        // caller whether the field changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
