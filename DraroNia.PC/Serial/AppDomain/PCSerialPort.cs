/*
 * A connection on the caller's side that forwards every operation to SerialController, naming the
 * device by the Port string so the controller can find or create the matching port. Timeouts are
 * read through the controller and fall back to 0 when it reports failure. Closing succeeds at once
 * without calling the controller.
 */
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Serial.Connections;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraroNia.PC.Serial.AppDomain
{
  public sealed class PCSerialPort : BufferedPCConnection
  {
    public PCSerialPort(String port, String diskName, DeviceType type)
      : base(port, diskName, type) { }

    public override Int32 ReadTimeout
    {
      get
      {
        return SerialController.GetReadTimeout(Port)
          .OrElse(() => 0);
      }
      set
      {
        SerialController.SetReadTimeout(Port, value);
      }
    }

    public override Int32 WriteTimeout
    {
      get
      {
        return SerialController.GetWriteTimeout(Port)
          .OrElse(() => 0);
      }
      set
      {
        SerialController.SetWriteTimeout(Port, value);
      }
    }

    public override async Task<Fallible<Unit>> WriteAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken token, Boolean log)
    {
      // The controller answers with a placeholder Int32, which is dropped so callers only see
      // success or failure.
      return (await SerialController.WriteAsync(Port, buffer, offset, count, token, log))
        .Select(_ => Unit.Instance);
    }

    protected override Task<Fallible<Unit>> OnFlushAsync()
    {
      return SerialController.FlushAsync(Port);
    }

    public override async Task<Fallible<Int32>> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken token, Boolean log)
    {
      // The log flag is not forwarded to the controller.
      return await SerialController.ReadAsync(Port, buffer, offset, count, token);
    }

    protected override Task<Fallible<Unit>> OnCloseAsync()
    {
      return Task.FromResult(Unit.Instance.Success());
    }

    public override String ToString()
    {
      return Type.ToLocalizedString();
    }
  }
}
