/*
 * A named value that starts at its default and registers itself with its owner once the base
 * constructor has run.
 */
using Telvanex.ModelChangedNotifier;

namespace Telvanex.ViewModelChangedNotifier;

public class ViewModelValue<T> : ModelValue<T>
{
    public ViewModelValue(IPropertyOwner owner, string name, T defaultValue = default) : base(name, defaultValue)
    {
        owner.RegisterProperty(this);
    }
}
