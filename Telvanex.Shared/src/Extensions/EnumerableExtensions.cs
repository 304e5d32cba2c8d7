/*
 * Returns the element of a sequence whose selected value is greatest, and passes that value back
 * through an out parameter.
 */
using System;
using System.Collections.Generic;

namespace Telvanex.Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static TElement MaxElement<TElement, TValue>(
            this IEnumerable<TElement> source,
            Func<TElement, TValue> valueSelector,
            out TValue maxValue,
            Comparer<TValue> comparer = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (valueSelector == null) throw new ArgumentNullException(nameof(valueSelector));
            // A null comparer falls back to the default ordering for TValue.
            comparer ??= Comparer<TValue>.Default;

            TElement maxElement = default;
            maxValue = default;
            // isFirst makes the first element win without a comparison, so the default maxValue
            // never competes; an empty source returns default for both element and value.
            var isFirst = true;

            foreach (var element in source)
            {
                var value = valueSelector(element);
                // Only a strictly greater value replaces the current one, so ties keep the
                // earliest element: values 3, 5, 5 return the first 5.
                if (isFirst || comparer.Compare(value, maxValue) > 0)
                {
                    maxElement = element;
                    maxValue = value;
                    isFirst = false;
                }
            }

            return maxElement;
        }
    }
}
