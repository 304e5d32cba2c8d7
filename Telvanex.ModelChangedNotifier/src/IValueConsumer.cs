/*
 * Receives each producer read while this consumer sits on top of the stack.
 */
namespace Telvanex.ModelChangedNotifier;

public interface IValueConsumer
{
    void RegisterProducer(IValueProducer source);
}
