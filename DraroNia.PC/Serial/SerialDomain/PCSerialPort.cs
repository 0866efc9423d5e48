/*
 * Wraps one System.IO.Ports serial port and turns its exceptions into Fallible error codes. The
 * port opens lazily: Write, Read and Flush first call CheckOpen, which opens it if needed, so a
 * failed open becomes the result of that call. Reads poll BytesToRead instead of blocking, so
 * cancellation can be checked every 10 ms. Because it is a MarshalByRefObject, calls from another
 * domain reach this instance rather than a copy.
 */
using DraroNia.PC.Serial.CrossDomain;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.ADT.Maybe;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.Serial.SerialDomain
{
  internal sealed class PCSerialPort : MarshalByRefObject
  {
    private readonly SerialPort port;

    /// <summary>
    /// Only the SerialPort object is built here, with 2000 ms read and write timeouts; opening
    /// happens later. An IOException becomes a FailureException carrying SC1.
    /// </summary>
    public PCSerialPort(String portName)
    {
      try
      {
        port = new SerialPort(portName)
        {
          ReadTimeout = 2000,
          WriteTimeout = 2000
        };
      }
      catch (IOException e)
      {
        throw new FailureException(ErrorCode.SC1, e);
      }
    }

    public Int32 ReadTimeout
    {
      get
      {
        return port.ReadTimeout;
      }
      set
      {
        port.ReadTimeout = value;
      }
    }

    public Int32 WriteTimeout
    {
      get
      {
        return port.WriteTimeout;
      }
      set
      {
        port.WriteTimeout = value;
      }
    }

    public Task<Fallible<Unit>> CloseAsync()
    {
      // Close runs on the thread pool, so ClosePorts can wait on several ports under one overall
      // timeout; an IOException is logged and reported as SP4.
      return Task.Run<Fallible<Unit>>(() =>
      {
        try
        {
          port.Close();
          return Unit.Instance;
        }
        catch (IOException e)
        {
          Logger.E(LogTag.SERIAL_PORT, e);
          return ErrorCode.SP4;
        }
      });
    }

    public Fallible<Unit> Write(Byte[] buffer, Int32 offset, Int32 count, ITokenSource token)
    {
      return CheckOpen()
        .Select(_ =>
        {
          try
          {
            // Cancellation is checked on both sides of the blocking write, not during it.
            token.ThrowIfCancellationRequested();
            port.BaseStream.Write(buffer, offset, count);
            token.ThrowIfCancellationRequested();
            return Unit.Instance.Success();
          }
          catch (TimeoutException)
          {
            return ErrorCode.SP7;
          }
        });
    }

    public Fallible<Int32> Read(Byte[] buffer, Int32 offset, Int32 count, ITokenSource token)
    {
      return CheckOpen()
        .Select(_ =>
        {
          // Polls in 10 ms steps until data arrives or the budget runs out: with ReadTimeout 2000
          // that is at most 200 sleeps before SP7.
          var timeoutTimeLeft = ReadTimeout;
          while (port.BytesToRead == 0)
          {
            if (timeoutTimeLeft <= 0)
            {
              return ErrorCode.SP7;
            }
            token.ThrowIfCancellationRequested();
            Thread.Sleep(10);
            token.ThrowIfCancellationRequested();
            timeoutTimeLeft -= 10;
          }
          // Reading no more than is already buffered keeps BaseStream.Read from waiting: asking
          // for 64 bytes with 5 waiting reads 5.
          var maxRead = Math.Min(count, port.BytesToRead);
          try
          {
            token.ThrowIfCancellationRequested();
            var read = port.BaseStream.Read(buffer, offset, maxRead);
            token.ThrowIfCancellationRequested();
            return read.Success();
          }
          catch (TimeoutException)
          {
            return ErrorCode.SP7;
          }
        });
    }

    /// <summary>
    /// Opens on demand; an already open port passes straight through.
    /// </summary>
    private Fallible<Unit> CheckOpen()
    {
      return IsOpen ? Unit.Instance.Success() : Open();
    }

    public Fallible<Unit> Flush()
    {
      // These catches cover BaseStream.Flush, since Open already returns its own codes.
      try
      {
        return CheckOpen()
          .Select(_ => 
          {
            port.BaseStream.Flush();
            return Unit.Instance;
          });
      }
      catch (ObjectDisposedException)
      {
        return ErrorCode.SP11;
      }
      catch (InvalidOperationException)
      {
        return ErrorCode.SP11;
      }
      catch (TimeoutException)
      {
        return ErrorCode.SP7;
      }
    }

    public Boolean IsOpen
    {
      get
      {
        return port.IsOpen;
      }
    }

    private Fallible<Unit> Open()
    {
      try
      {
        port.Open();
      }
      catch (UnauthorizedAccessException e)
      {
        Logger.E(LogTag.SERIAL_PORT, e);
        return ErrorCode.SP2;
      }
      catch (ArgumentOutOfRangeException e)
      {
        // Caught ahead of ArgumentException, which it derives from, so this case keeps its own
        // code SP3.
        Logger.E(LogTag.SERIAL_PORT, e);
        return ErrorCode.SP3;
      }
      catch (ArgumentException e)
      {
        Logger.E(LogTag.SERIAL_PORT, e);
        return ErrorCode.SP6;
      }
      catch (IOException e)
      {
        // Only an IOException with this one HResult is logged; every IOException still yields SP4.
        if (e.HResult == unchecked((Int32)0x80131620))
        {
          Logger.E(LogTag.SERIAL_PORT, e);
        }
        return ErrorCode.SP4;
      }
      catch (InvalidOperationException e)
      {
        Logger.E(LogTag.SERIAL_PORT, e);
        return ErrorCode.SP5;
      }
      catch (TimeoutException)
      {
        return ErrorCode.SP7;
      }
      return Unit.Instance;
    }

    public override String ToString()
    {
      return port.PortName;
    }
  }
}
