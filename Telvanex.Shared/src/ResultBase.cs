/*
 * Base result whose Clone makes a shallow member-wise copy.
 */
using System;

namespace Telvanex.Shared;

public abstract class ResultBase : IResult, ICloneable
{
    public virtual object Clone()
    {
        return MemberwiseClone();
    }
}
