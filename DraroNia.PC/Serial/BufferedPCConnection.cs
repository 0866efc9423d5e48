/*
 * Abstract base for PC connections that holds the port name, disk name and device type, all fixed
 * once at construction.
 */
using DraroNia.Portable.Serial.Connections;
using System;

namespace DraroNia.PC.Serial
{
  public abstract class BufferedPCConnection : BufferedConnection, IPCConnection
  {
    /// <summary>
    /// A null port or disk name is rejected before any property is set.
    /// </summary>
    protected BufferedPCConnection(String port, String diskName, DeviceType type)
    {
      if (port == null)
      {
        throw new ArgumentNullException("port");
      }
      if (diskName == null)
      {
        throw new ArgumentNullException("diskName");
      }
      Port = port;
      DiskName = diskName;
      Type = type;
    }

    public String Port { get; private set; }

    public String DiskName { get; private set; }

    public DeviceType Type { get; private set; }
  }
}
