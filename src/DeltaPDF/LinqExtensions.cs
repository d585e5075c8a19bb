using System;
using System.Collections.Generic;
using System.Linq;

namespace PridaLor.DeltaPDF
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Runs the action on every item, at once.
        /// </summary>
        public static void Apply<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Every item of a tree, each before its children; a null child list ends a branch.
        /// </summary>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            return source.SelectMany(item => new[] { item }.Concat((children(item) ?? Enumerable.Empty<T>()).Flatten(children)));
        }
    }
}
