// Plain stand-in for the HidLibrary package (USB HID access), written from the boot loader's calls only
// (DorvevikBootloader/src/SimpleIO.cs and RefreshBootloader.cs). It opens no USB device: HidDevices lists the stand-in devices of
// StandInDevices.cs, and every output report is answered at once by the device it was written to.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HidLibrary
{
    public delegate void InsertedEventHandler();
    public delegate void RemovedEventHandler();

    public static class HidDevices
    {
        /// <summary>
        /// The devices plugged in. Each is listed under its current ProductId only; by default a bridge in its
        /// application (one cooling node on channel 1) and the text-command cooling device.
        /// </summary>
        public static List<StandInDevice> Present = new List<StandInDevice> { new StandInBridge(), new StandInCooler() };

        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return Present.Where(d => d.VendorId == vendorId && productIds.Contains(d.ProductId))
                .Select(d => new HidDevice(d, d.ProductId)).ToList();
        }
    }

    public class HidDeviceCapabilities
    {
        /// <summary>Report id plus a 64-byte payload.</summary>
        public short OutputReportByteLength { get { return 65; } }
    }

    public class HidReport
    {
        /// <summary>Data is the payload after the report id.</summary>
        public HidReport(int reportSize)
        {
            Data = new byte[reportSize - 1];
        }

        public byte ReportId { get; set; }
        public byte[] Data { get; private set; }
        public bool Exists { get; internal set; }
    }

    public class HidDeviceData
    {
        public enum ReadStatus { Success, WaitTimedOut, NotConnected }

        internal HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        /// <summary>The whole report, with the report id at [0].</summary>
        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
    }

    /// <summary>
    /// A handle on one device under the product id it had when listed. Once the device leaves that id (it
    /// re-enumerates) or is unplugged, writes fail and reads time out instead of throwing.
    /// </summary>
    public class HidDevice
    {
        public enum DeviceMode { NonOverlapped, Overlapped }

        private readonly StandInDevice device;
        private readonly int productId;
        private byte[] reply;

        internal HidDevice(StandInDevice device, int productId)
        {
            this.device = device;
            this.productId = productId;
        }

        public event InsertedEventHandler Inserted;
        public event RemovedEventHandler Removed;

        public bool IsConnected { get { return HidDevices.Present.Contains(device) && device.ProductId == productId; } }

        public HidDeviceCapabilities Capabilities { get; } = new HidDeviceCapabilities();

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode) { }

        public void CloseDevice() { }

        public bool WriteReport(HidReport report, int timeout)
        {
            return Send(report.Data);
        }

        /// <summary>The answer to the last output report; Exists is false (Data zero-filled) when none came.</summary>
        public HidReport ReadReport(int timeout)
        {
            var report = new HidReport(65) { Exists = reply != null };
            if (reply != null) Buffer.BlockCopy(reply, 0, report.Data, 0, 64);
            reply = null;
            return report;
        }

        /// <summary>A raw report: data[0] is the report id, the payload follows.</summary>
        public bool Write(byte[] data, int timeout)
        {
            return Send(data.Skip(1).ToArray());
        }

        public bool Write(byte[] data)
        {
            return Write(data, 0);
        }

        public HidDeviceData Read(int timeout)
        {
            var data = new byte[65];
            var status = reply != null ? HidDeviceData.ReadStatus.Success : HidDeviceData.ReadStatus.WaitTimedOut;
            if (reply != null) Buffer.BlockCopy(reply, 0, data, 1, 64);
            reply = null;
            return new HidDeviceData(data, status);
        }

        public HidDeviceData Read()
        {
            return Read(0);
        }

        private bool Send(byte[] payload)
        {
            reply = null;
            if (!IsConnected) return false;
            var request = new byte[64];
            Buffer.BlockCopy(payload, 0, request, 0, Math.Min(64, payload.Length));
            reply = device.Answer(request);
            return true;
        }
    }
}
