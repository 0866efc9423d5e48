/*
 * Locates USB serial devices on Windows by walking the registry and ties each one to the removable
 * drive it exposes. The walk goes from a USB VID/PID instance to its COM port name and
 * ContainerID, then to the USBSTOR instance with the same ContainerID, then to the drive letter
 * recorded under MountedDevices, and finally to that drive's volume label, which decides the
 * device type. Serial numbers are read from an ULTEGRA.ID file at a drive root, so a known serial
 * can be mapped back to its drive and connection. The registry queries are lazy LINQ pipelines and
 * run only when enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DraroNia.Portable.ADT.Maybe;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Serial.Connections;
using DraroNia.PC.Serial;
using DraroNia.PC.Serial.AppDomain;
using Microsoft.Win32;

namespace DraroNia.PC.Native
{
    public static class NativeSerialMethods
    {
        /// <summary>
        /// Group 1 captures the digit run after "SN: "; because it uses `*`, a match with no digits
        /// yields an empty string.
        /// </summary>
        private static readonly Regex SerialNumberRegex = new Regex("SN: ([0-9]*)");

        public static string GetSerialNumber(DirectoryInfo unitName)
        {
            if (unitName == null) throw new ArgumentNullException(nameof(unitName));
            var serial = ReadUltegraId(unitName, SerialNumberRegex);
            // Only serials of 7 to 10 characters are padded; null, shorter and 11-or-longer values
            // are returned unchanged.
            if (serial == null || serial.Length >= 11 || serial.Length < 7) return serial;
            // Zeros are inserted after the fifth character to reach 11 characters, e.g. "1234567"
            // becomes "12345" + "0000" + "67" = "12345000067".
            return String.Format("{0}{1}{2}", serial.Substring(0, 5), new string('0', 11 - serial.Length), serial.Substring(5));
        }

        /// <summary>
        /// Returns group 1 of the first regex match in the unit's ULTEGRA.ID file, or null when the
        /// directory or file is missing, nothing matches, or any exception is thrown; each of these
        /// cases is logged at debug level.
        /// </summary>
        private static string ReadUltegraId(FileSystemInfo unit, Regex regex)
        {
            if (unit == null) throw new ArgumentNullException(nameof(unit));
            if (regex == null) throw new ArgumentNullException(nameof(regex));
            try
            {
                if (Directory.Exists(unit.Name))
                {
                    // The file name is appended directly to the unit's string form, so the unit is
                    // expected to end with a path separator, as a drive root does.
                    var idFilePath = String.Format("{0}ULTEGRA.ID", unit);
                    if (File.Exists(idFilePath))
                    {
                        var fileText = File.ReadAllText(idFilePath);
                        var match = regex.Match(fileText);
                        if (match.Success) return match.Groups[1].ToString();
                        Logger.D(LogTag.Native, unit + "ULTEGRA.ID contains " + fileText.ToLiteralString());
                    }
                    else Logger.D(LogTag.Native, unit + "ULTEGRA.ID does not exist");
                }
                else Logger.D(LogTag.Native, unit + " does not exist");
            }
            catch (Exception ex) { Logger.D(LogTag.Native, ex); }
            return null;
        }

        public static IPCConnection TryGetConnectionFromSerial(string serial)
        {
            DirectoryInfo root;
            IPCConnection connection;
            TryGetRootAndConnectionFromSerial(serial, out root, out connection);
            return connection;
        }

        public static DirectoryInfo TryGetRootFromSerial(string serial)
        {
            DirectoryInfo root;
            IPCConnection connection;
            TryGetRootAndConnectionFromSerial(serial, out root, out connection);
            return root;
        }

        /// <summary>
        /// Searches devices with the configured VID/PID first and stops at the first whose drive
        /// serial equals serial, setting both root and connection. If none matches, it searches VID
        /// FFFF / PID 0002 devices, where only root is set and connection stays null. Both outputs
        /// stay null when nothing matches.
        /// </summary>
        private static void TryGetRootAndConnectionFromSerial(string serial,
            out DirectoryInfo root, out IPCConnection connection)
        {
            root = null;
            connection = null;
            foreach (var portInfo in EnumerateFull())
            {
                // Each candidate's connection is created only to learn its DiskName; a Create that
                // yields nothing becomes null through OrElse and is skipped.
                var v = portInfo.Create().Select(port =>
                {
                    var sroot = new DirectoryInfo(String.Format(@"{0}:\\", port.DiskName));
                    var sserial = GetSerialNumber(sroot);
                    return sserial == serial ? new { Root = sroot, Connection = port } : null;
                }).OrElse(() => null);
                if (v == null) continue;
                root = v.Root;
                connection = v.Connection;
                return;
            }
            foreach (var portInfo in Enumerate884And884Mini("FFFF", "0002"))
            {
                var v = portInfo.Create().Select(port =>
                {
                    var sroot = new DirectoryInfo(String.Format(@"{0}:\\", port.DiskName));
                    var sserial = GetSerialNumber(sroot);
                    return sserial == serial ? sroot : null;
                }).OrElse(() => null);
                if (v == null) continue;
                // v is already the matching root directory; its Root property is what gets
                // assigned.
                root = v.Root;
                return;
            }
        }

        public static IEnumerable<IPortInfo> Enumerate()
        {
            return EnumerateFull();
        }

        /// <summary>
        /// The sequence holds a null entry for each device whose connection cannot be created.
        /// </summary>
        public static IEnumerable<string> EnumeratePortNames()
        {
            return EnumerateFull().Select(p => p.Create().Select(v => v.Port).OrElse(() => null));
        }

        public static IEnumerable<PortInfo<IPCConnection>> EnumerateFull()
        {
            return Enumerate884And884Mini(Invariant.VID, Invariant.PID);
        }

        private sealed class PortUSBInfo : PortInfo<IPCConnection>
        {
            /// <summary>
            /// create is stored without being called, so each invocation builds a fresh connection.
            /// </summary>
            public PortUSBInfo(Func<IPCConnection> create, string description)
                : base(create, description) { }
        }

        private static IEnumerable<PortUSBInfo> Enumerate884And884Mini(string vid, string pid)
        {
            var usbDevicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            return Enumerate(vid, pid, usbDevicesKey);
        }

        private static IEnumerable<PortUSBInfo> Enumerate(string vid, string pid, RegistryKey usbDevicesKey)
        {
            // The dot between the VID and PID parts matches any single character, and IgnoreCase
            // lets lower-case hex key names match.
            var regex = String.Format("^VID_{0}.PID_{1}", vid, pid);
            var vidPidRegex = new Regex(regex, RegexOptions.IgnoreCase);
            // For each matching USB key, every instance subkey is followed to its "Device
            // Parameters\PortName" and its ContainerID. The ContainerID leads to a USBSTOR
            // instance name, then a drive letter, then a volume label. Any missing link silently
            // drops that instance. Devices with unrecognised labels are still yielded, typed
            // DeviceType.Ignore.
            return usbDevicesKey.ToMaybe().SelectMany(usbDevices => usbDevices.GetSubKeyNames(), (usbDevices, deviceNameKey) => 
                new { usbDevices, deviceNameKey })
                .Where(c => vidPidRegex.Match(c.deviceNameKey).Success)
                .SelectMany(c => c.usbDevices.MaybeOpenSubKey(c.deviceNameKey), (c, device) => new { c, device })
                .SelectMany(c => c.device.GetSubKeyNames(), (c, componentName) => new { c, componentName })
                .SelectMany(c => c.c.device.MaybeOpenSubKey(c.componentName), (c, component) => new { c, component })
                .SelectMany(c => c.component.MaybeOpenSubKey("Device Parameters"), (c, parameters) => new { c, parameters })
                .SelectMany(c => c.parameters.MaybeGetValue<string>("PortName"), (c, portName) => new { c, portName })
                .SelectMany(c => Logger.Trace(c.c.c.component.MaybeGetValue<string>("ContainerID"), LogTag.Serial, "ContainerID", LogLevel.Debug), (c, containerId) => new { c, containerId })
                .SelectMany(c => FindStorageId(c.containerId), (c, storageId) => new { c, storageId })
                .SelectMany(c => FindDiskName(c.storageId), (c, diskName) => new { c, diskName })
                .SelectMany(c => GetDiskLabel(c.diskName), (c, diskLabel) => new { c, diskLabel })
                .Select(c => new { c, deviceType = GetDeviceType(c.diskLabel) })
                .Select(c => new { 
                    c.deviceType, c.c.c.c.c.c.portName, c.c.c.diskName 
                })
                .Select(t => new PortUSBInfo(() => new PCSerialPort(Logger.Trace(t.portName, LogTag.Serial, "Port name", LogLevel.Debug), 
                    t.diskName ?? "", t.deviceType), t.deviceType.ToString()));
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so a label of "disk884" maps to Ignore.
        /// </summary>
        private static DeviceType GetDeviceType(string diskLabel)
        {
            switch (diskLabel)
            {
                case "Disk884": return DeviceType.Disk884;
                case "Mini_884": return DeviceType.Disk884Mini;
                default: return DeviceType.Ignore;
            }
        }

        /// <summary>
        /// Returns the label of the first drive whose name starts with unitName, e.g. "E" matches
        /// "E:\". Drives whose label cannot be read, such as not-ready drives that throw, are
        /// skipped by the empty catch.
        /// </summary>
        private static Maybe<string> GetDiskLabel(string unitName)
        {
            if (unitName == null) return (string)null;
            foreach (var diskName in DriveInfo.GetDrives())
            {
                try
                {
                    if (diskName.Name.StartsWith(unitName)) return diskName.VolumeLabel;
                }
                catch { }
            }
            return (string)null;
        }

        /// <summary>
        /// Scans MountedDevices values, skipping names that contain '{' (volume GUID entries),
        /// decodes each binary value as UTF-16 and takes the first one containing storageId. The
        /// last backslash segment of that value's name then loses its final character:
        /// "\DosDevices\E:" gives "E:" and then "E".
        /// </summary>
        private static Maybe<string> FindDiskName(string storageId)
        {
            if (storageId == null) return (string)null;
            var mounted = Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices");
            if (mounted == null) return (string)null;
            return mounted.GetValueNames()
                .Where(mountedName => !mountedName.Contains('{'))
                .Select(mountedName => new { mountedName, value = mounted.GetValue(mountedName) as byte[] })
                .Where(c => c.value != null).Select(c => new { c, mountedValue = Encoding.Unicode.GetString(c.value) })
                .Where(c => c.mountedValue.Contains(storageId))
                .Select(c => c.c.mountedName.Split('\\'))
                .Select(split => split[split.Length - 1])
                .Select(piece => piece.Substring(0, piece.Length - 1))
                .FirstOrDefault();
        }
        /// <summary>
        /// Returns the names of second-level USBSTOR instance subkeys whose ContainerID equals
        /// containerId, linking the USB serial interface to the mass-storage instance of the same
        /// physical device.
        /// </summary>
        private static IEnumerable<string> FindStorageId(string containerId)
        {
            if (containerId == null) return null;
            return Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR").ToMaybe()
                .SelectMany(stor => stor.GetSubKeyNames(), (stor, name) => new { stor, name })
                .SelectMany(c => c.stor.MaybeOpenSubKey(c.name), (c, substor) => new { c, substor })
                .SelectMany(c => c.substor.GetSubKeyNames(), (c, subname) => new { c, subname })
                .SelectMany(c => c.c.substor.MaybeOpenSubKey(c.subname), (c, subsubstor) => new { c, subsubstor })
                .Where(c => c.subsubstor.GetValue("ContainerID") as string == containerId)
                .Select(c => c.c.subname);
        }

        /// <summary>
        /// True when at least one VID FFFF / PID 0002 device resolves to a drive label through the
        /// same chain Enumerate uses; the final step's result is discarded because only existence
        /// counts.
        /// </summary>
        public static bool AttachedInquirer()
        {
            var usbDevicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            var vidPidRegex = new Regex("^VID_FFFF.PID_0002", RegexOptions.IgnoreCase);
            return usbDevicesKey.ToMaybe().SelectMany(usbDevices => usbDevices.GetSubKeyNames(), (usbDevices, deviceNameKey) =>
                new { usbDevices, deviceNameKey })
                .Where(c => vidPidRegex.Match(c.deviceNameKey).Success)
                .SelectMany(c => c.usbDevices.MaybeOpenSubKey(c.deviceNameKey), (c, device) => new { c, device })
                .SelectMany(c => c.device.GetSubKeyNames(), (c, componentName) => new { c, componentName })
                .SelectMany(c => c.c.device.MaybeOpenSubKey(c.componentName), (c, component) => new { c, component })
                .SelectMany(c => c.component.MaybeOpenSubKey("Device Parameters"), (c, parameters) => new { c, parameters })
                .SelectMany(c => c.parameters.MaybeGetValue<string>("PortName"), (c, portName) => new { c, portName })
                .SelectMany(c => c.c.c.component.MaybeGetValue<string>("ContainerID"), (c, containerId) => new { c, containerId })
                .SelectMany(c => FindStorageId(c.containerId), (c, storageId) => new { c, storageId })
                .SelectMany(c => FindDiskName(c.storageId), (c, diskName) => new { c, diskName })
                .SelectMany(c => GetDiskLabel(c.diskName), (c, diskLabel) => 0)
                .Any();
        }
    }
}
