/*
 * A named rule built from a delegate, which registers itself with its owner when constructed.
 */
using System;

using Telvanex.ModelChangedNotifier;

namespace Telvanex.ViewModelChangedNotifier;

public class ViewModelRule<T> : ModelRule<T>
{
    public ViewModelRule(IPropertyOwner owner, string name, Func<T> rule) : base(name, rule)
    {
        owner.RegisterProperty(this);
    }
}
