/*
 * Wraps a possibly missing value: building it from null, or using default(Maybe<T>), gives one
 * with HasValue false. Callers branch with CaseAction or OrElse, or treat it as a sequence of zero
 * or one item, which also lets query syntax chain several Maybes through SelectMany.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DraroNia.Portable.ADT.Maybe
{
    /// <summary>
    /// A value that may be missing; null converts to the empty one. As a sequence it holds zero or one item.
    /// </summary>
    public struct Maybe<T> : IEnumerable<T>
    {
        private readonly T value;

        public Maybe(T value)
        {
            this.value = value;
            HasValue = value != null;
        }

        public bool HasValue { get; }

        public static implicit operator Maybe<T>(T value) => new Maybe<T>(value);

        public void CaseAction(Action<T> some, Action none)
        {
            if (HasValue) some(value);
            else none();
        }

        /// <summary>
        /// The alternative runs only when no value is held.
        /// </summary>
        public T OrElse(Func<T> alternative) => HasValue ? value : alternative();

        public IEnumerator<T> GetEnumerator()
        {
            if (HasValue) yield return value;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class MaybeExtensions
    {
        public static Maybe<T> ToMaybe<T>(this T value) => new Maybe<T>(value);

        public static Maybe<T> MaybeAs<T>(this object value) where T : class => new Maybe<T>(value as T);

        public static Maybe<TResult> SelectMany<T, TCollection, TResult>(this Maybe<T> maybe, Func<T, Maybe<TCollection>> selector, Func<T, TCollection, TResult> result)
        {
            foreach (var v in maybe)
            {
                foreach (var c in selector(v))
                {
                    // The first pair found decides the result. If either Maybe is empty, no loop
                    // body runs and the empty default is returned.
                    return new Maybe<TResult>(result(v, c));
                }
            }
            return default(Maybe<TResult>);
        }
    }
}
