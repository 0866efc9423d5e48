/*
 * Exposes static serial-port operations (timeouts, write, read, flush) that are carried out by a
 * controller object living in a separate AppDomain. Each call runs under FrontLock against the
 * current Controller proxy. The remote CrossDomainFallible result is converted back to Fallible.
 * Remoting, IO, cancellation and invalid-operation failures rebuild the domain through
 * RegenSerialDomain and are returned as error codes. An unhandled exception inside the serial
 * domain also triggers a rebuild. Async calls run on the thread pool and create a cancellable
 * object in the serial domain that is tied to the caller's token.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.PC.Serial.CrossDomain;
using DraroNia.PC.Serial.SerialDomain;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;

namespace DraroNia.PC.Serial.AppDomain
{
    public static class SerialController
    {
        /// <summary>
        /// Guards Controller and SerialDomain; Monitor locks are re-entrant, so RegenSerialDomain
        /// can call CreateObjectInSerialDomain while already holding it.
        /// </summary>
        private static readonly object FrontLock;
        /// <summary>
        /// Holds either the remote controller proxy or the error message from a failed creation; in
        /// the latter case every call returns that error until the domain is rebuilt.
        /// </summary>
        private static Fallible<global::DraroNia.PC.Serial.SerialDomain.SerialController> Controller;
        private static System.AppDomain SerialDomain;

        /// <summary>
        /// Turns a remote result back into a Fallible, keeping error text and code; the success
        /// branch relies on Fallible's implicit conversion from a value.
        /// </summary>
        private static Fallible<T> CrossDomain<T>(this CrossDomainFallible<T> input)
        {
            return input.Case(
                (error, codes) => new Fallible<T>(error, codes),
                success => success
                );
        }

        /// <summary>
        /// Runs once before the first use of the class, so a serial domain and controller exist
        /// before any call.
        /// </summary>
        static SerialController()
        {
            FrontLock = new object();
            RegenSerialDomain();
        }

        private static void serialDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            RegenSerialDomain();
        }
        /// <summary>
        /// Closing the old controller's ports is best effort: any exception, including one from a
        /// dead domain, is logged and the new domain is still created.
        /// </summary>
        private static void RegenSerialDomain()
        {
            lock (FrontLock)
            {
                Logger.G("prelude");
                try
                {
                    Controller.Where(c => c != null).SelectAction(c =>
                    {
                        c.ClosePorts();
                    });
                }
                catch (Exception e)
                {
                    Logger.I(LogTag.Serial, e);
                }
                Logger.G("mid");
                SerialDomain = System.AppDomain.CreateDomain("Serial domain");
                SerialDomain.UnhandledException += serialDomain_UnhandledException;
                // If construction fails, Controller holds the error message rather than throwing.
                Controller = CreateObjectInSerialDomain<DraroNia.PC.Serial.SerialDomain.SerialController>(null);
                Logger.G("run");
            }
        }

        /// <summary>
        /// Instantiates T from the executing assembly inside the serial domain and returns a proxy;
        /// any exception from the constructor or the domain becomes a Fallible error holding its
        /// message through the implicit string conversion.
        /// </summary>
        private static Fallible<T> CreateObjectInSerialDomain<T>(object[] parameters)
                where T : class
        {
            lock (FrontLock)
            {
                try // OBBLIGATORIO: catch dei throw lanciati dal costruttore del oggetto e dell domini
                {
                    return SerialDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(T).FullName, true, BindingFlags.Default, null,
                        parameters, null, null) as T;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
        }

        public static Fallible<int> GetReadTimeout(string portName)
        {
            return CrossDomain(c => c.GetReadTimeout(portName));
        }

        public static void SetReadTimeout(string portName, int value)
        {
            // The returned Fallible is discarded, so the caller gets no result from a set.
            CrossDomain(c => c.SetReadTimeout(portName, value));
        }

        public static Fallible<int> GetWriteTimeout(string portName)
        {
            return CrossDomain(c => c.GetWriteTimeout(portName));
        }

        public static void SetWriteTimeout(string portName, int value)
        {
            CrossDomain(c => c.SetWriteTimeout(portName, value));
        }

        public static Task<Fallible<int>> WriteAsync(string portName, byte[] buffer, int offset, int count, CancellationToken token, bool log)
        {
            Task<Fallible<int>> result = CrossDomainAsync(
                (c, source) => c.Write(portName, buffer, offset, count, source),
                token
                );
            // When log is true the result is traced under the Serial tag once the task completes.
            if (log)
                result = result.Select(t => t.Trace(LogTag.Serial, "SerialController.Write"));
            return result;
        }

        public static Task<Fallible<int>> ReadAsync(string portName, byte[] buffer, int offset, int count, CancellationToken token)
        {
            // The remote Read returns a pair whose second item is a byte array; InjectCode on the
            // first item copies count bytes from it into the caller's buffer at the same offset,
            // e.g. offset 4 and count 10 fill buffer[4] through buffer[13].
            return CrossDomainAsync(
                (c, source) => c.Read(portName, buffer, offset, count, source),
                token
                ).Select(t => t.Item1.InjectCode(() => Buffer.BlockCopy(t.Item2, offset, buffer, offset, count)));
        }

        public static Task<Fallible<Unit>> FlushAsync(string portName)
        {
            return CrossDomainAsync(
                c => c.Flush(portName)
                );
        }

        /// <summary>
        /// Overload for operations without cancellation: it passes CancellationToken.None, ignores
        /// the cancellable argument, and maps the result to Unit.
        /// </summary>
        private static Task<Fallible<Unit>> CrossDomainAsync<TIn>(Func<DraroNia.PC.Serial.SerialDomain.SerialController, CrossDomainFallible<TIn>> action)
        {
            return CrossDomainAsync(
                (i, _) => action(i),
                CancellationToken.None
                ).Select(c => Unit.Instance.Success());
        }

        /// <summary>
        /// Inside the lock it first creates a cancellable in the serial domain linked to token,
        /// then calls action with the controller and that source; the token also goes to Task.Run,
        /// so a token cancelled before start cancels the task without running it.
        /// </summary>
        private static Task<Fallible<T>> CrossDomainAsync<T>(Func<DraroNia.PC.Serial.SerialDomain.SerialController, CrossDomainCancellable, CrossDomainFallible<T>> action, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    try
                    {
                        lock (FrontLock)
                        {
                            return Controller.SelectMany(
                                c => CreateCrossDomainCancellable(token),
                                (c, source) => new { c, source }
                                ).SelectMany(
                                c => CrossDomain(action(c.c, c.source)),
                                (c, mid) => mid
                                );
                        }
                    }
                    catch (AggregateException e)
                    {
                        // A single wrapped exception is rethrown unwrapped so the specific catch
                        // clauses below can match it; multiple ones propagate as they are.
                        if (e.InnerExceptions.Count == 1)
                            throw e.InnerException;
                        throw;
                    }
                }
                catch (IOException e)
                {
                    Logger.D(LogTag.Serial, e);
                    // The catch is outside the lock block, so the lock is released before
                    // RegenSerialDomain takes it again; other exception types are not caught and
                    // fault the task.
                    RegenSerialDomain();
                    return ErrorCode.SerialIOError;
                }
                catch (TaskCanceledException e)
                {
                    Logger.D(LogTag.Serial, e);
                    RegenSerialDomain();
                    return ErrorCode.SerialConnectionLost;
                }
                catch (InvalidOperationException e)
                {
                    Logger.D(LogTag.Serial, e);
                    RegenSerialDomain();
                    return ErrorCode.SerialConnectionLost;
                }
                catch (RemotingException e)
                {
                    Logger.D(LogTag.Serial, e);
                    RegenSerialDomain();
                    return ErrorCode.SerialConnectionLost;
                }
            }, token);
        }

        /// <summary>
        /// Synchronous path: only RemotingException triggers a rebuild, and any other exception
        /// reaches the caller.
        /// </summary>
        private static Fallible<T> CrossDomain<T>(Func<DraroNia.PC.Serial.SerialDomain.SerialController, CrossDomainFallible<T>> action)
        {
            try
            {
                lock (FrontLock)
                {
                    return Controller.SelectMany(
                        c => CrossDomain(action(c)),
                        (c, mid) => mid
                    );
                }
            }
            catch (RemotingException e)
            {
                Logger.D(LogTag.Serial, e);
                RegenSerialDomain();
                return ErrorCode.SerialConnectionLost;
            }
        }

        /// <summary>
        /// Cancel is registered on the caller's token, so cancelling the token cancels the remote
        /// source through its proxy; a token already cancelled runs Cancel at once during Register.
        /// </summary>
        private static Fallible<CrossDomainCancellable> CreateCrossDomainCancellable(
                        CancellationToken token
            )
        {
            return CreateObjectInSerialDomain<CrossDomainCancellable>(null)
                .Select(source => source.InjectCode(() =>
                {
                    token.Register(source.Cancel);
                }));
        }
    }
}
