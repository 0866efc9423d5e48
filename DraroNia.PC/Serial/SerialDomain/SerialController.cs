/*
 * Keeps one PCSerialPort per port name and serves every port operation, returning results as
 * CrossDomainFallible values. GetPort creates ports on first use and leaves them in the
 * dictionary; nothing removes them, not even ClosePorts. Every public method takes backLock, so
 * operations on all ports run one at a time, and a slow read or write also holds up calls for
 * other ports.
 */
using DraroNia.PC.Serial.CrossDomain;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.ADT.Maybe;
using DraroNia.Portable.Extensions;
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Threading.Tasks;

namespace DraroNia.PC.Serial.SerialDomain
{
  internal sealed class SerialController : MarshalByRefObject
  {
    private readonly Object backLock = new Object();
    private readonly Dictionary<String, PCSerialPort> ports = new Dictionary<String, PCSerialPort>();

    /// <summary>
    /// Starts every close, then waits up to 1000 ms in total while still holding the lock; failures
    /// and timeouts are swallowed.
    /// </summary>
    public void ClosePorts()
    {
      var tasks = new List<Task>();
      lock (backLock)
      {
        foreach (var port in ports.Values)
        {
          try
          {
            tasks.Add(port.CloseAsync());
          }
          catch { }
        }
        try
        {
          Task.WaitAll(tasks.ToArray(), 1000);
        }
        catch { }
      }
    }

    private Fallible<PCSerialPort> GetPort(String portName)
    {
      // The lock is reentrant, so public methods that already hold backLock can call this.
      lock (backLock)
      {
        try
        {
          PCSerialPort p;
          if (ports.TryGetValue(portName, out p))
          {
            return p;
          }
          else
          {
            p = new PCSerialPort(portName);
            ports.Add(portName, p);
            return p;
          }
        }
        catch (FailureException e)
        {
          return e.ToFallible<PCSerialPort>();
        }
        catch (Exception e)
        {
          // Any other failure from the constructor becomes a failure carrying only the exception
          // message.
          return e.Message;
        }
      }
    }

    public CrossDomainFallible<Int32> GetReadTimeout(String portName)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .Select(port => port.ReadTimeout)
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Int32> SetReadTimeout(String portName, Int32 value)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .Select(port => 0.InjectCode(() => port.ReadTimeout = value))
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Int32> GetWriteTimeout(String portName)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .Select(port => port.WriteTimeout)
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Int32> SetWriteTimeout(String portName, Int32 value)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .Select(port => 0.InjectCode(() => port.WriteTimeout = value))
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Int32> Write(String portName, Byte[] buffer, Int32 offset, Int32 count, CrossDomainCancellable token)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .Select(port => port.Write(buffer, offset, count, token).Select(_ => 0))
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Tuple<Int32, Byte[]>> Read(String portName, Byte[] buffer, Int32 offset, Int32 count, CrossDomainCancellable token)
    {
      lock (backLock)
      {
        // Byte arrays cross an AppDomain boundary as copies, so the filled buffer is sent back
        // with the count for the caller to copy out.
        return GetPort(portName)
          .SelectMany(port => port.Read(buffer, offset,
                                        count, token),
                     (port, read) => Tuple.Create(read, buffer).Success())
          .CrossDomain();
      }
    }

    public CrossDomainFallible<Int32> Flush(String portName)
    {
      lock (backLock)
      {
        return GetPort(portName)
          .WhereAction(port => port.IsOpen, port => port.Flush())
          .Select(_ => 0)
          .CrossDomain();
      }
    }

    /// <summary>
    /// Returning null gives this remoting object an unlimited lease, so it is not collected while
    /// the other domain still refers to it.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, Infrastructure = true)]
    public override Object InitializeLifetimeService()
    {
      return null;
    }
  }
}
