/*
 * Event data carrying one read-only return value, fixed at construction.
 */
using System;

namespace Telvanex.Base.Controls
{
    public class CloseRequestArgs : EventArgs
    {
        public object ReturnValue { get; }

        public CloseRequestArgs( object returnValue )
        {
            ReturnValue = returnValue;
        }
    }
}
