using System;

namespace Telvanex.ModelChangedNotifier;

/// <summary>
/// Something whose changes can be listened to; rules subscribe to it as an input.
/// </summary>
public interface IValueProducer
{
    /// <summary>
    /// Called whenever the value has changed.
    /// </summary>
    event EventHandler<EventArgs>? ValueChanged;

    /// <summary>
    /// Name, for use in debug messages
    /// </summary>
    string Name { get; }

}
