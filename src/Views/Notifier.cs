/*
 * Base for the view models: Raise fires PropertyChanged and, called bare from a setter, uses that
 * property's name.
 */
using System.ComponentModel;

namespace NorriVik.Views;

/// <summary>
/// Общ основен клас за INotifyPropertyChanged.
/// </summary>
public class Notifier : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
