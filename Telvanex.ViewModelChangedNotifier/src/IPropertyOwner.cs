using Telvanex.ModelChangedNotifier;

namespace Telvanex.ViewModelChangedNotifier;

/// <summary>
/// Owner of view-model values and rules; it is told of every property created for it.
/// </summary>
public interface IPropertyOwner
{
    void RegisterProperty(IValueProducer property);
}
