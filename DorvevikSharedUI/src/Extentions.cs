/*
 * Extension method that runs an action on each element of a sequence, in enumeration order.
 */
using System;
using System.Collections.Generic;

namespace Dorvevik.Shared.UI
{
    public static class Extentions
    {
        public static void Apply<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var t in enumerable)
            {
                action(t);
            }
        }
    }
}
