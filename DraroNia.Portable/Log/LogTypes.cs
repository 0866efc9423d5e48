/*
 * Defines the tags, levels and error codes that label each log entry, the event data Logger passes
 * to its handlers, and how a coded error is turned into the text a user sees.
 */
using System;
using DraroNia.Portable.Properties;

namespace DraroNia.Portable.Log
{
    public enum LogTag
    {
        UI,
        Resources,
        Threading,
        Pages,
        Profile,
        PROFILE_PAGE,
        APP,
        Native,
        Serial,
        SERIAL_PORT,
        Exception,
        Device,
        Update,
        ToolUpdate,
        Server,
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Error,
    }

    public enum ErrorCode
    {
        Unknown,
        AssetDataNotFound,
        CredentialProblem,
        UNAUTHENTICATED_CLIENT,
        SerialIOError,
        SerialConnectionLost,
        SerialNotRead,
        SC1,
        SP2,
        SP3,
        SP4,
        SP5,
        SP6,
        SP7,
        SP11,
        IOError,
        FunctionArgRejected,
        CommandFailed,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogLevel level, LogTag tag, ErrorCode? errorCode, string message)
        {
            // The time is local and is taken when the entry is built, not when a handler shows it.
            Time = DateTime.Now;
            Level = level;
            Tag = tag;
            ErrorCode = errorCode;
            Message = message;
        }

        public DateTime Time { get; }

        public LogLevel Level { get; }

        public LogTag Tag { get; }

        public ErrorCode? ErrorCode { get; }

        public string Message { get; }

        /// <summary>
        /// An Error entry tagged Server with code IOError and message x reads as the time, then
        /// "Error Server IOError: x". Without a code, the space and code are left out, giving
        /// "Error Server: x".
        /// </summary>
        public override string ToString()
            => string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}: {4}", Time, Level, Tag,
                ErrorCode.HasValue ? " " + ErrorCode.Value : string.Empty, Message);
    }

    public static class ErrorCodeLocalization
    {
        /// <summary>
        /// The text a user is shown for a coded error.
        /// </summary>
        public static string Format(ErrorCode? code, string message)
            => string.Format(Loc.Error__0____1_, code.ToStringEnum(), message);
    }
}
