/*
 * Extends a portable connection with a port name, device type, disk name and disposal.
 */
using System;
using DraroNia.Portable.Serial.Connections;

namespace DraroNia.PC.Serial
{
    public interface IPCConnection : IConnection, IDisposable
    {
        string Port { get; }
        DeviceType Type { get; }
        string DiskName { get; }
    }
}
