using System;
using System.Collections.Generic;

namespace Telvanex.ModelChangedNotifier;

/// <summary>
/// A derived value that caches its result until any value read while computing it changes.
/// </summary>
public class ModelRule<T> : BaseReadValue<T>, IValueConsumer
{
    public ModelRule(string name, Func<T> rule) : base(name)
    {
        _rule = rule;
        _isValid = false;
    }

    private bool _isValid;

    private readonly Func<T> _rule;

    private readonly List<IValueProducer> _sourceList = new();

    /// <summary>
    /// While valid, the cached value is returned without running the rule, but the read is still
    /// registered with an outer rule.
    /// </summary>
    public override T Get()
    {
        if (!_isValid)
        {
            // Only retrieve the value and rebuild the list of value sources (and its dependencies) if the rule doesn't
            // have a valid value.

            // "Look back": push ourselves to the stack so that we're available to all value sources produced by the rule,
            // as well as all their dependencies.
            Stack.Push(this);
            try
            {
                // While the rule is running, all produced value sources will notify us.
                Value = _rule();
            }
            finally
            {
                // Restore the situation to before this rule was called, i.e. pop ourselves from the stack.
                // Note that the popped value should always be ourselves. If not, something's fishy.
                if (!Stack.TryPop(out var popped) || popped != this)
                    throw new Exception("Should always return what was pushed earlier.");
            }

            // Now the rule has a valid value.
            _isValid = true;
        }

        // Produce the value.
        return base.Get();
    }

    void IValueConsumer.RegisterProducer(IValueProducer source)
    {
        // Reading the same value twice adds it twice, so the handler runs once per read per
        // change.
        _sourceList.Add(source);
        source.ValueChanged += SourceValueChanged;
    }

    /// <summary>
    /// Any single input change unsubscribes from all inputs; the next Get re-registers only what
    /// the rule reads then.
    /// </summary>
    private void SourceValueChanged(object? sender, EventArgs e)
    {
        foreach (var source in _sourceList)
            source.ValueChanged -= SourceValueChanged;

        _sourceList.Clear();
        _isValid = false;
        OnValueChanged();
    }

    public void ForceInvalid()
    {
        _isValid = false;
        OnValueChanged();
    }

}
