/*
 * Wraps a CancellationTokenSource in a MarshalByRefObject so the other domain works through a
 * proxy, with Cancel to trigger it and ThrowIfCancellationRequested to check it.
 */
using System;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.Portable.Log;

namespace DraroNia.PC.Serial.CrossDomain
{
    internal sealed class CrossDomainCancellable : MarshalByRefObject, ITokenSource, IDisposable
    {
        private readonly CancellationTokenSource cancellationTokenSource;

        public CrossDomainCancellable()
        {
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// An AggregateException from Cancel with one inner exception is unwrapped, so a
        /// RemotingException can be logged and swallowed; anything else is rethrown.
        /// </summary>
        public void Cancel()
        {
            try
            {
                try
                {
                    cancellationTokenSource.Cancel();
                }
                catch (AggregateException e)
                {
                    if (e.InnerExceptions.Count == 1)
                        throw e.InnerException;
                    throw;
                }
            }
            catch (RemotingException e)
            {
                Logger.I(LogTag.Serial, e);
            }
        }

        private CancellationToken Token { get { return cancellationTokenSource.Token; } }

        /// <summary>
        /// Throws TaskCanceledException, which SerialController's async path catches and reports as
        /// a lost connection.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            if (Token.IsCancellationRequested)
                throw new TaskCanceledException();
        }

        public void Dispose()
        {
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// A null lease keeps the object alive for as long as its domain exists.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService() { return null; }
    }
}
