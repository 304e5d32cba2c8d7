using System.ComponentModel;
using System.Windows;
using Telvanex.ModelChangedNotifier;
using Telvanex.ViewModelChangedNotifier;

namespace Telvanex.CommonViewModel;

/// <summary>
/// Base class for all view models.
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged, IPropertyOwner
{
    /// <summary>
    /// Registers a property to be monitored for changes.
    /// </summary>
    /// <param name="property">The property to register.</param>
    public void RegisterProperty(IValueProducer property)
    {
        // Each call adds another handler, so registering the same property twice raises
        // PropertyChanged twice for each change.
        property.ValueChanged += OnRegisteredPropertyChanged;
    }

    /// <summary>
    /// Checks if the view model is in design mode.
    /// </summary>
    /// <returns>True if in design mode, false otherwise.</returns>
    public static bool IsInDesignMode()
    {
        // A fresh DependencyObject is created only to read the design-mode flag, which WPF reports
        // as true while a designer hosts the view.
        return DesignerProperties.GetIsInDesignMode(new DependencyObject());
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Handles the ValueChanged event of registered properties.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event data.</param>
    private void OnRegisteredPropertyChanged(object? sender, EventArgs e)
    {
        // Senders that are not an IValueProducer are ignored.
        if (sender is IValueProducer property)
        {
            // The producer's own Name is the name the bound view sees.
            OnPropertyChanged(property.Name);
        }
    }

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
