using System;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.Messages;
using DraroNia.Portable.Properties;

namespace DraroNia.Portable.Serial.Connections
{
    /// <summary>
    /// A byte connection to a tool.
    /// </summary>
    public interface IConnection
    {
        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        Task<Fallible<Unit>> WriteAsync(byte[] buffer, int offset, int count, CancellationToken token, bool log);

        Task<Fallible<int>> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token, bool log);

        Task<Fallible<Unit>> FlushAsync();

        Task<Fallible<Unit>> CloseAsync();
    }

    /// <summary>
    /// A connection whose flush and close are left to the port that derives from it; disposing it closes it.
    /// </summary>
    public abstract class BufferedConnection : IConnection, IDisposable
    {
        public abstract int ReadTimeout { get; set; }

        public abstract int WriteTimeout { get; set; }

        public abstract Task<Fallible<Unit>> WriteAsync(byte[] buffer, int offset, int count, CancellationToken token, bool log);

        public abstract Task<Fallible<int>> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token, bool log);

        protected abstract Task<Fallible<Unit>> OnFlushAsync();

        protected abstract Task<Fallible<Unit>> OnCloseAsync();

        public Task<Fallible<Unit>> FlushAsync() => OnFlushAsync();

        public Task<Fallible<Unit>> CloseAsync() => OnCloseAsync();

        public void Dispose()
        {
            CloseAsync().Wait();
        }
    }

    public enum DeviceType
    {
        Ignore,
        Disk884,
        Disk884Mini,
        // The 884 Mini, under the name the update's PK path uses.
        KeyME = Disk884Mini,
    }

    /// <summary>
    /// A tool found on this computer, whose connection is made on demand.
    /// </summary>
    public interface IPortInfo
    {
        string Description { get; }
    }

    public class PortInfo<T> : IPortInfo
    {
        private readonly Func<T> create;

        public PortInfo(Func<T> create, string description)
        {
            this.create = create ?? throw new ArgumentNullException(nameof(create));
            Description = description;
        }

        public string Description { get; }

        public Fallible<T> Create()
        {
            try
            {
                return create().Success();
            }
            catch (Exception e)
            {
                Logger.D(LogTag.Serial, e);
                return FallibleExtensions.Failure<T>(e.Message, ErrorCode.SC1);
            }
        }

        public override string ToString() => Description;
    }

    public static class ConnectionExtensions
    {
        public static string ToLocalizedString(this DeviceType type)
            => Loc.ResourceManager.GetString("DeviceType_" + type) ?? type.ToString();

        /// <summary>
        /// Writes the message's bytes, trying again up to retries more times while the write fails.
        /// </summary>
        public static async Task<Fallible<Unit>> WriteMessageRetryAsync(this IConnection connection, CancellationToken token, Message message, int retries, bool log)
        {
            var bytes = message.ToBytes();
            Fallible<Unit> result;
            do
            {
                result = await connection.WriteAsync(bytes, 0, bytes.Length, token, log);
                if (log) Logger.D(LogTag.Serial, "Wrote {0}: {1}", message, result);
            }
            while (result.IsFailure && retries-- > 0);
            return result;
        }
    }
}
