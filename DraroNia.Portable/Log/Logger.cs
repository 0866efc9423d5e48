/*
 * Every log call ends in Raise, which fires Logging at once, or, for errors, in Error, which hands
 * the entry to the awaited UserLogging handlers instead when any are attached. The G overloads add
 * the caller's member, file and line to debug traces. SafeWrapAsync turns an async action into an
 * event handler whose exceptions become error entries.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DraroNia.Portable.Log
{
    /// <summary>
    /// Returning a Task lets Error await each user-facing handler in turn.
    /// </summary>
    public delegate Task AsyncEventHandler<in T>(object sender, T e);

    /// <summary>
    /// The log of the whole program. Each entry raises Logging, except errors, which raise
    /// UserLogging (awaited) when it has a handler: a user-facing handler sees every entry once.
    /// </summary>
    public static class Logger
    {
        public static event EventHandler<LogEventArgs> Logging;

        public static event AsyncEventHandler<LogEventArgs> UserLogging;

        /// <summary>
        /// A trace point: logs the text with the place it was called from.
        /// </summary>
        public static void G(this string text, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Raise(LogLevel.Debug, LogTag.Threading, null, string.Format("{0} ({1} in {2}:{3})", text, member, file, line));

        public static void G([CallerLineNumber] int line = 0, [CallerMemberName] string member = "", [CallerFilePath] string file = "")
            => G("", member, file, line);

        /// <summary>
        /// This overload passes empty caller data itself, so its entry ends in " ( in :0)".
        /// </summary>
        public static void G(string format, params object[] args) => G(Format(format, args), "", "", 0);

        public static void D(LogTag tag, string format, params object[] args) => Raise(LogLevel.Debug, tag, null, Format(format, args));

        public static void D(LogTag tag, Exception e) => Raise(LogLevel.Debug, tag, null, e.ToString());

        public static void I(LogTag tag, string format, params object[] args) => Raise(LogLevel.Info, tag, null, Format(format, args));

        public static void I(LogTag tag, Exception e) => Raise(LogLevel.Info, tag, null, e.ToString());

        public static Task E(LogTag tag, Exception e) => Error(tag, null, e.ToString());

        public static Task E(LogTag tag, ErrorCode? code, string format, params object[] args) => Error(tag, code, Format(format, args));

        public static Task E(LogTag tag, string format, params object[] args) => Error(tag, null, Format(format, args));

        /// <summary>
        /// Returns the value unchanged, so it can be logged in the middle of an expression.
        /// </summary>
        public static T Trace<T>(this T value, LogTag tag, string text, LogLevel level = LogLevel.Debug)
        {
            Raise(level, tag, null, string.Format("{0}: {1}", text, value));
            return value;
        }

        /// <summary>
        /// An event handler that runs the action and logs what it throws instead of letting it escape.
        /// </summary>
        public static EventHandler SafeWrapAsync(Func<Task> action)
            => async (sender, e) =>
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    await E(LogTag.Exception, ex);
                }
            };

        /// <summary>
        /// With no arguments the text is used as it is, so braces in a plain message are never read
        /// as format items.
        /// </summary>
        private static string Format(string format, object[] args)
            => args == null || args.Length == 0 ? format ?? string.Empty : string.Format(format ?? string.Empty, args);

        private static void Raise(LogLevel level, LogTag tag, ErrorCode? code, string message)
            => Logging?.Invoke(null, new LogEventArgs(level, tag, code, message));

        private static async Task Error(LogTag tag, ErrorCode? code, string message)
        {
            // The event is copied once, so the null test and the calls see the same handlers.
            var handler = UserLogging;
            if (handler == null)
            {
                Raise(LogLevel.Error, tag, code, message);
                return;
            }

            var args = new LogEventArgs(LogLevel.Error, tag, code, message);
            // Each handler is called and awaited on its own, since invoking the multicast delegate
            // would give back only the last handler's task.
            foreach (AsyncEventHandler<LogEventArgs> h in handler.GetInvocationList())
            {
                await h(null, args);
            }
        }
    }
}
