using System;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;

namespace DraroNia.PC.Serial.CrossDomain
{
    /// <summary>
    /// Represents the result of a potentially erroneous computation.
    /// </summary>
    /// <typeparam name="T">The type of the potential result value.</typeparam>
    [Serializable]
    internal sealed class CrossDomainFallible<T>
    {
        private readonly T value;
        private readonly string error;
        private readonly ErrorCode? code;

        /// <summary>
        /// Initializes a new instance of the <see cref="CrossDomainFallible{T}"/> class for the specified value.
        /// </summary>
        /// <param name="value">A potential result value.</param>
        public CrossDomainFallible(T value)
        {
            this.value = value;
            error = null;
            code = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CrossDomainFallible{T}"/> class for the specified error and
        /// optional error code.
        /// </summary>
        /// <param name="error">A string describing an error occurred during the potential
        /// computation.</param>
        /// <param name="code">An error code representing an error occurred during the potential computation.</param>
        public CrossDomainFallible(string error, ErrorCode? code = null)
        {
            value = default(T);
            this.error = error;
            this.code = code;
        }

        /// <summary>
        /// Evaluates the specified delegate depending on the state the <see cref="CrossDomainFallible{T}"/> class.
        /// </summary>
        /// <param name="left">A delegate to evaluate in case the <see cref="CrossDomainFallible{T}"/> class represents
        /// a failure.</param>
        /// <param name="right">A delegate to evaluate in case the <see cref="CrossDomainFallible{T}"/> class represents
        /// a success.</param>
        /// <returns>The result of evaluating the specified delegate.</returns>
        public TOut Case<TOut>(Func<string, ErrorCode?, TOut> left, Func<T, TOut> right)
        {
            if (left == null)
                throw new ArgumentNullException("left");
            if (right == null)
                throw new ArgumentNullException("right");

            // Either an error text or a code alone is enough to mark a failure; a null value with
            // neither counts as success.
            if (code != null || error != null)
                return left(error, code);
            return right(value);
        }

        public override string ToString()
        {
            var val = value == null ? null : value.ToString();
            if (code == null && error == null)
                return val;
            // A failure may have a null code; that null is also passed to ToStringEnum.
            var str = code.ToStringEnum();
            // The error text goes first only when it has non-whitespace content; otherwise only
            // the code is shown.
            if (!string.IsNullOrWhiteSpace(error))
                return string.Format("Error: {0}. {1}", error, str);
            return string.Format("Error: {0}", str);
        }
    }

    internal static class FallibleExtensions
    {
        /// <summary>
        /// Converts an ordinary Fallible into the form that can cross the boundary, keeping error
        /// and code.
        /// </summary>
        internal static CrossDomainFallible<T> CrossDomain<T>(this Fallible<T> input)
        {
            return input.Case(
                (error, code) => new CrossDomainFallible<T>(error, code),
                value => new CrossDomainFallible<T>(value)
                );
        }
    }
}
