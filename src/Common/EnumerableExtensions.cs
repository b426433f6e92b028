/*
 * Turns any sequence into an array by running the converter over each element, eagerly and in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalleDex.Common;

public static class EnumerableExtensions
{
    public static TResult[] ConvertAll<T, TResult>(this IEnumerable<T> source, Func<T, TResult> converter)
    {
        return source.Select(converter).ToArray();
    }
}
