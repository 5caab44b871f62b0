// Stand-in for Windows' WMI, which the launcher queries with "Select * from WIN32_SerialPort" and
// which Mono's System.Management does not implement. It answers that query alone, from this
// machine's serial ports, with only the members that the launcher calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
    public class PropertyData
    {
        public object Value;
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            if (!queryString.Equals("Select * from WIN32_SerialPort", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("WMI stand-in: " + queryString);
            List<ManagementObject> serialPorts = new List<ManagementObject>();
            foreach (string name in SerialPort.GetPortNames().Concat(Directory.GetFiles("/dev", "rfcomm*")))
            {
                ManagementObject serialPort = new ManagementObject();
                serialPort.Properties["DeviceID"] = new PropertyData { Value = name };
                serialPort.Properties["Description"] = new PropertyData { Value = Describe(name) };
                serialPorts.Add(serialPort);
            }
            return serialPorts;
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        // Linux names its Bluetooth serial ports rfcomm; a port may also be a link to one.
        private static string Describe(string name)
        {
            byte[] target = new byte[256];
            int length = readlink(name, target, target.Length);
            string device = Path.GetFileName(length > 0 ? Encoding.ASCII.GetString(target, 0, length) : name);
            if (device.StartsWith("rfcomm"))
                return "Standard Serial over Bluetooth link";
            if (device.StartsWith("ttyUSB") || device.StartsWith("ttyACM"))
                return "USB Serial Device";
            return "Communications Port";
        }
    }
}
