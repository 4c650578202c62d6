// Stand-in for System.Management (WMI), which Mono leaves unimplemented: the types this project
// uses, answering its three queries from what Linux shows. Win32_USBControllerDevice lists the
// USB devices of /sys/bus/usb/devices, or of the folder that STYX_USB_DEVICES names;
// Win32_Processor.ProcessorId and Win32_BaseBoard.SerialNumber come from /proc/cpuinfo and
// /sys/class/dmi/id, empty where Linux shows none.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>An event query; no events are watched here.</summary>
    public class WqlEventQuery
    {
        /// <summary>
        /// The query text is ignored here, while System.Management keeps it as the query's text.
        /// </summary>
        public WqlEventQuery(string queryOrEventClassName)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string _path;
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(string path, Dictionary<string, object> properties)
        {
            _path = path;
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
        }

        /// <summary>The object's WMI path.</summary>
        public override string ToString()
        {
            return _path;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string path, Dictionary<string, object> properties) : base(path, properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        /// <summary>
        /// Disposing does nothing here; the real collection releases its WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class name after FROM is read: the selected properties and any WHERE
            // condition are ignored, where WMI would filter and project by them, so every object
            // of the class comes back whatever the query asks.
            var wmiClass = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            switch (wmiClass.ToUpperInvariant())
            {
                case "WIN32_USBCONTROLLERDEVICE":
                    return new ManagementObjectCollection(UsbDevices());
                case "WIN32_PROCESSOR":
                    return Single(wmiClass, "ProcessorId", CpuInfoValue("Serial"));
                case "WIN32_BASEBOARD":
                    return Single(wmiClass, "SerialNumber", ReadText("/sys/class/dmi/id/board_serial"));
                default:
                    throw new ManagementException("Invalid class");
            }
        }

        public void Dispose()
        {
        }

        private static string Root => @"\\" + Environment.MachineName + @"\root\cimv2:";

        private static ManagementObjectCollection Single(string wmiClass, string property, string value)
        {
            var properties = new Dictionary<string, object> { { property, value } };
            return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(Root + wmiClass, properties) });
        }

        /// <summary>
        /// One association a device, whose path names the device as USB\VID_xxxx&amp;PID_xxxx\serial
        /// (the device's folder name where it has no serial).
        /// </summary>
        private static List<ManagementObject> UsbDevices()
        {
            var folder = Environment.GetEnvironmentVariable("STYX_USB_DEVICES");
            if (string.IsNullOrEmpty(folder))
                folder = "/sys/bus/usb/devices";
            var result = new List<ManagementObject>();
            if (!Directory.Exists(folder))
                return result;
            foreach (var device in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                var vid = ReadText(Path.Combine(device, "idVendor")).ToUpperInvariant();
                var pid = ReadText(Path.Combine(device, "idProduct")).ToUpperInvariant();
                if (vid.Length == 0 || pid.Length == 0)
                    continue;
                var serial = ReadText(Path.Combine(device, "serial"));
                var deviceId = @"USB\VID_" + vid + "&PID_" + pid + @"\" + (serial.Length > 0 ? serial : Path.GetFileName(device));
                var dependent = Root + "Win32_PnPEntity.DeviceID=\"" + deviceId.Replace(@"\", @"\\") + "\"";
                var path = Root + "Win32_USBControllerDevice.Dependent=\"" + dependent.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
                result.Add(new ManagementObject(path, new Dictionary<string, object> { { "Dependent", dependent } }));
            }
            return result;
        }

        private static string CpuInfoValue(string name)
        {
            foreach (var line in ReadText("/proc/cpuinfo").Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == name)
                    return line.Substring(colon + 1).Trim();
            }
            return string.Empty;
        }

        /// <summary>The file's text, trimmed; empty where it is missing or unreadable.</summary>
        private static string ReadText(string file)
        {
            try
            {
                return File.ReadAllText(file).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
