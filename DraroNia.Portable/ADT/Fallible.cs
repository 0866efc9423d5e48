/*
 * Holds either a value or a failure made of a text and an optional ErrorCode. The LINQ-style
 * methods chain successes and carry the first failure through unchanged. Implicit conversions let
 * code return a plain value, an error string, an ErrorCode or a Failure where a Fallible<T> is
 * expected. Failure holds a failure before its value type is known. The Task extensions chain
 * awaited results the same way. FailureException carries a code through a throw and turns back
 * into a failure with ToFallible.
 */
using System;
using System.Threading.Tasks;
using DraroNia.Portable.Log;

namespace DraroNia.Portable.ADT.Fallible
{
    /// <summary>
    /// The result of a computation that may fail: a value, or an error text with an optional code.
    /// </summary>
    public sealed class Fallible<T>
    {
        private readonly T value;
        private readonly string error;
        private readonly ErrorCode? code;
        /// <summary>
        /// Only this flag tells failure from success; a success may hold null or a default value.
        /// </summary>
        private readonly bool failed;

        public Fallible(T value)
        {
            this.value = value;
        }

        public Fallible(string error, ErrorCode? code)
        {
            // A failure always carries a text: the code's name stands in when none is given.
            this.error = error ?? (code.HasValue ? code.Value.ToString() : string.Empty);
            this.code = code;
            failed = true;
        }

        public static implicit operator Fallible<T>(T value) => new Fallible<T>(value);

        public static implicit operator Fallible<T>(string error) => new Fallible<T>(error, null);

        /// <summary>
        /// The text falls back to the code's name; for example, ErrorCode.Unknown gives the error
        /// "Unknown".
        /// </summary>
        public static implicit operator Fallible<T>(ErrorCode code) => new Fallible<T>(null, code);

        public static implicit operator Fallible<T>(Failure failure) => new Fallible<T>(failure.Error, failure.Code);

        public bool IsFailure => failed;

        public TOut Case<TOut>(Func<string, ErrorCode?, TOut> failure, Func<T, TOut> success)
        {
            // Null delegates throw here, before either branch runs.
            if (failure == null) throw new ArgumentNullException(nameof(failure));
            if (success == null) throw new ArgumentNullException(nameof(success));
            return failed ? failure(error, code) : success(value);
        }

        public void CaseAction(Action<string, ErrorCode?> failure, Action<T> success)
        {
            if (failed) failure(error, code);
            else success(value);
        }

        /// <summary>
        /// A failure is copied into the new type and the selector is not called.
        /// </summary>
        public Fallible<TOut> Select<TOut>(Func<T, TOut> selector)
            => failed ? new Fallible<TOut>(error, code) : new Fallible<TOut>(selector(value));

        /// <summary>
        /// This overload flattens the result: a failure returned by the selector becomes the
        /// result.
        /// </summary>
        public Fallible<TOut> Select<TOut>(Func<T, Fallible<TOut>> selector)
            => failed ? new Fallible<TOut>(error, code) : selector(value);

        /// <summary>
        /// Together with Select, this allows query syntax with several from clauses; the first
        /// failure in the chain is the result.
        /// </summary>
        public Fallible<TResult> SelectMany<TCollection, TResult>(Func<T, Fallible<TCollection>> selector, Func<T, TCollection, TResult> result)
            => Select(v => selector(v).Select(c => result(v, c)));

        public Fallible<TResult> SelectMany<TCollection, TResult>(Func<T, Fallible<TCollection>> selector, Func<T, TCollection, Fallible<TResult>> result)
            => Select(v => selector(v).Select(c => result(v, c)));

        public async Task<Fallible<TResult>> SelectMany<TCollection, TResult>(Func<T, Task<Fallible<TCollection>>> selector, Func<T, TCollection, TResult> result)
        {
            // A failed source returns without calling or awaiting the selector.
            if (failed) return new Fallible<TResult>(error, code);
            return (await selector(value)).Select(c => result(value, c));
        }

        /// <summary>
        /// A success whose value fails the predicate becomes a failure.
        /// </summary>
        public Fallible<T> Where(Func<T, bool> predicate)
            => failed || predicate(value) ? this : new Fallible<T>("Predicate not satisfied", null);

        /// <summary>
        /// The action runs only on success; the same instance is returned either way.
        /// </summary>
        public Fallible<T> SelectAction(Action<T> action)
        {
            if (!failed) action(value);
            return this;
        }

        /// <summary>
        /// Runs the action on a success whose value satisfies the predicate; the result is unchanged.
        /// </summary>
        public Fallible<T> WhereAction(Func<T, bool> predicate, Action<T> action)
        {
            if (!failed && predicate(value)) action(value);
            return this;
        }

        /// <summary>
        /// The alternative is called only on failure.
        /// </summary>
        public T OrElse(Func<T> alternative) => failed ? alternative() : value;

        public override string ToString()
            => failed ? string.Format("Error: {0} {1}", error, code.ToStringEnum()) : string.Format("{0}", value);
    }

    /// <summary>
    /// A failure of no value type yet; it converts to a <see cref="Fallible{T}"/> of any type.
    /// </summary>
    public struct Failure
    {
        public Failure(string error, ErrorCode? code)
        {
            Error = error;
            Code = code;
        }

        public string Error { get; }

        public ErrorCode? Code { get; }
    }

    public static class FallibleExtensions
    {
        public static Fallible<T> Success<T>(this T value) => new Fallible<T>(value);

        public static Fallible<T> Failure<T>(string error, ErrorCode? code = null) => new Fallible<T>(error, code);

        /// <summary>
        /// A code-free Failure that converts into a Fallible of any T.
        /// </summary>
        public static Failure Failure(this string error) => new Failure(error, null);

        public static async Task<Fallible<TOut>> Select<T, TOut>(this Task<Fallible<T>> task, Func<T, TOut> selector)
            => (await task).Select(selector);

        public static async Task<Fallible<TOut>> Select<T, TOut>(this Task<Fallible<T>> task, Func<T, Fallible<TOut>> selector)
            => (await task).Select(selector);

        public static async Task<Fallible<TResult>> SelectMany<T, TCollection, TResult>(this Task<Fallible<T>> task, Func<T, Fallible<TCollection>> selector, Func<T, TCollection, TResult> result)
            => (await task).SelectMany(selector, result);

        public static async Task<Fallible<TResult>> SelectMany<T, TCollection, TResult>(this Task<Fallible<T>> task, Func<T, Task<Fallible<TCollection>>> selector, Func<T, TCollection, TResult> result)
            => await (await task).SelectMany(selector, result);
    }

    /// <summary>
    /// An exception that carries an error code, to be turned back into a failed result.
    /// </summary>
    [Serializable]
    public sealed class FailureException : Exception
    {
        /// <summary>
        /// The message comes from the inner exception, or from the code's name when there is none.
        /// </summary>
        public FailureException(ErrorCode code, Exception inner)
            : base(inner?.Message ?? code.ToString(), inner)
        {
            Code = code;
        }

        private FailureException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Reads the code stored under "Code" as an int by GetObjectData; both sides must use
            // the same name and type.
            Code = (ErrorCode)info.GetInt32(nameof(Code));
        }

        public ErrorCode Code { get; }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(Code), (int)Code);
        }

        /// <summary>
        /// The exception's message becomes the failure text, with the code kept.
        /// </summary>
        public Fallible<T> ToFallible<T>() => new Fallible<T>(Message, Code);
    }
}
