/*
 * Concrete settable value; Set raises ValueChanged only when the new value differs.
 */
namespace Telvanex.ModelChangedNotifier;

public class ModelValue<T>(string name, T? defaultValue = default) : BaseWriteValue<T>(name, defaultValue)
{ }
