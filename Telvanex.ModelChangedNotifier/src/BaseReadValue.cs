using System;

namespace Telvanex.ModelChangedNotifier;

/// <summary>
/// A value that can be read; reading it inside a running rule records this value as one of that
/// rule's inputs.
/// </summary>
public abstract class BaseReadValue<T> : BaseValue, IValueProducer
{
    public event EventHandler<EventArgs>? ValueChanged;

    /// <summary>
    /// Raises the ValueChanged event. This method is called whenever the value has changed.
    /// </summary>
    protected void OnValueChanged()
    {
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Name { get; }
    protected T? Value;

    protected BaseReadValue(string name, T? defaultValue = default)
    {
        Name = name;
        Value = defaultValue;
    }

    public virtual T Get()
    {
        // Only the innermost running rule registers this read, so a nested rule's inputs are not
        // added to the outer rule.
        if (Stack.TryPeek(out var consumer))
            consumer.RegisterProducer(this);

        return Value!;
    }
}
