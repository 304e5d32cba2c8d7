using System.Collections.Generic;

namespace Telvanex.ModelChangedNotifier;

public abstract class BaseWriteValue<T> : BaseReadValue<T>
{
    protected BaseWriteValue(string name, T? defaultValue = default) : base(name, defaultValue)
    { }

    /// <summary>
    /// Listeners hear nothing when the new value equals the current one under the default comparer.
    /// </summary>
    public void Set(T? newValue)
    {
        if (!EqualityComparer<T>.Default.Equals(Value, newValue))
        {
            Value = newValue;
            OnValueChanged();
        }
    }

    // Additional method that causes an invalidation even if no value is set
    public void ForceInvalid()
    {
        OnValueChanged();
    }
}
