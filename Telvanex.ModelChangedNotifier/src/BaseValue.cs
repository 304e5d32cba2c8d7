/*
 * Shares one static consumer stack across every value and type argument.
 */
using System.Collections.Concurrent;

namespace Telvanex.ModelChangedNotifier;


public abstract class BaseValue
{
    /// <summary>
    /// The top entry is the rule currently evaluating.
    /// </summary>
    private static ConcurrentStack<IValueConsumer> stack = new ConcurrentStack<IValueConsumer>();

    protected static ConcurrentStack<IValueConsumer> Stack { get => stack; set => stack = value; }

}
