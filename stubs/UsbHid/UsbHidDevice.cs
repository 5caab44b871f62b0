// Stand-in for the UsbHid library's UsbHidDevice, which no registry serves. It hands the work on to
// HidSharp (USB HID on Windows, macOS and Linux), with only the members that the launcher calls.
using System;
using System.Threading;
using HidSharp;

namespace UsbHid
{
    public class UsbHidDevice
    {
        private readonly int vendorId;
        private readonly int productId;
        private bool present;

        public event Action OnConnected;
        public event Action OnDisConnected;
        public event Action<byte[]> DataReceived;

        public UsbHidDevice(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
            DeviceList.Local.Changed += DeviceListChanged;
        }

        // True when the device is there and opened; its input reports then raise DataReceived.
        public bool Connect()
        {
            HidDevice device = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId);
            HidStream stream;
            present = device != null;
            if (device == null || !device.TryOpen(out stream))
                return false;
            stream.ReadTimeout = Timeout.Infinite;
            Thread reader = new Thread(() => ReadReports(stream, device.GetMaxInputReportLength()));
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        private void ReadReports(HidStream stream, int reportLength)
        {
            byte[] report = new byte[reportLength];
            try
            {
                while (true)
                {
                    int count = stream.Read(report, 0, report.Length);
                    byte[] data = new byte[count];
                    Array.Copy(report, data, count);
                    if (DataReceived != null)
                        DataReceived(data);
                }
            }
            catch (Exception)
            {
                stream.Dispose();
            }
        }

        private void DeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            bool now = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId) != null;
            if (now && !present && OnConnected != null)
                OnConnected();
            else if (!now && present && OnDisConnected != null)
                OnDisConnected();
            present = now;
        }
    }
}
