/*
 * Wraps one HID device, found by vendor and product id. Each call sends one output report with
 * report id 0 and then reads one input report, waiting up to TIMEOUT milliseconds for each. Read
 * and Write address a register on a numbered channel through MakePacket, and they count a reply as
 * a success when the upper nibble of its byte 1 is zero. Send passes raw bytes after a 0x01
 * prefix, and SendWithCRC does the same with a CRC from Checksum. Read, Write, Send, SendWithCRC,
 * ReadNodes and Close need Open to have found a device.
 */
using System;
using System.Linq;

using System.Threading;
using HidLibrary;

namespace Dorvevik.Bootloader
{
    class SimpleIO
    {
        int VID = 0x1B1C;
        public int PID { get; set; }
        private const int TIMEOUT = 1000; // 1s timeout
        public byte channelAddress = 0x05;
        private HidDevice bridge;
        /// <summary>
        /// False before Open is called and whenever Open found no matching device.
        /// </summary>
        public bool IsConnected { get { return bridge !=null && bridge.IsConnected; } }
        public HidDevice Bridge { get { return bridge; } }

        public void Open(int pid)
        {
            PID = pid;
            // Takes the first device with this vendor and product id; if none is found, bridge is
            // null and the device is neither opened nor wired to events.
            bridge = HidDevices.Enumerate(VID, PID).FirstOrDefault();

            if (bridge != null)
            {
                bridge.OpenDevice(HidDevice.DeviceMode.Overlapped, HidDevice.DeviceMode.Overlapped);
                bridge.Inserted += BridgeInserted;
                bridge.Removed += BridgeRemoved;
            }
        }

        public void Close()
        {
            bridge.CloseDevice();
        }

        /// <summary>
        /// Returns the reply's data bytes: byte 2 is the count and the data starts at byte 3, so a
        /// reply with byte 2 = 3 yields bytes 3 to 5. Null means there was no report or the status
        /// nibble was nonzero.
        /// </summary>
        public byte[] Read(int channel, byte register, byte length)
        {
            byte[] packet = MakePacket(channel, register, length);
            HidReport ReportOut = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };
            Buffer.BlockCopy(packet, 0, ReportOut.Data, 0, packet.Length);
            bridge.WriteReport(ReportOut, TIMEOUT);
            HidReport ReportIn = bridge.ReadReport(TIMEOUT);


            if (ReportIn.Exists && (ReportIn.Data[1] >> 4) == 0x0)
            {
                int dataLength = ReportIn.Data[2];
                byte[] buff = new byte[dataLength];
                Buffer.BlockCopy(ReportIn.Data, 3, buff, 0, dataLength);
                return buff;

            }
            else
                return null;
        }

        public Utils.NodeType[] ReadNodes()
        {
            HidReport ReportOut = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };

            // One report carries twelve two-byte commands; pair i is (i + 1, i << 4 | 0xF), so i =
            // 2 writes 0x03, 0x2F.
            for (int i = 0; i < 12; i++)
            {
                ReportOut.Data[i * 2] = (byte)(i + 1);
                ReportOut.Data[i * 2 + 1] = (byte)((i << 4) | 0xF);
            }

            bridge.WriteReport(ReportOut, TIMEOUT);

            HidReport ReportIn = bridge.ReadReport(TIMEOUT);
            byte[] types = new byte[8];

            // Reply bytes 14 to 21 hold one type byte for each of eight slots.
            Buffer.BlockCopy(ReportIn.Data, 14, types, 0, 8);

            Utils.NodeType[] Nodes = new Utils.NodeType[8];
            for (int i = 0; i < 8; i++)
            {

                // Type 0x05 needs a second query with command byte i << 4 | 0x07, and the node
                // type is then reply byte 2. A slot whose follow-up report is missing keeps 0, a
                // value that no named NodeType has.
                if (types[i] == 0x05)
                {
                    HidReport ReportOutTemp = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };
                    ReportOutTemp.Data[0] = (byte)(i + 1);
                    ReportOutTemp.Data[1] = (byte)((i << 4) | 0x06 | 0x01);
                    ReportOutTemp.Data[2] = 0x00;

                    bridge.WriteReport(ReportOutTemp, TIMEOUT);

                    HidReport ReportInTemp = bridge.ReadReport(TIMEOUT);

                    if (ReportInTemp.Exists)
                    {
                        Nodes[i] = (Utils.NodeType)ReportInTemp.Data[2];
                    }
                }
                else
                {
                    Nodes[i] = (Utils.NodeType)types[i];
                }
            }

            return Nodes;
        }

        public bool Write(int channel, byte register, byte[] data, byte length)
        {
            // Copies length bytes from data, so data must hold at least that many; success uses
            // the same status-nibble test as Read.
            byte[] packet = MakePacket(channel, register, length, data, true);
            HidReport ReportOut = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };
            Buffer.BlockCopy(packet, 0, ReportOut.Data, 0, packet.Length);
            bridge.WriteReport(ReportOut, TIMEOUT);
            HidReport ReportIn = bridge.ReadReport(TIMEOUT);

            return ReportIn.Exists && (ReportIn.Data[1] >> 4) == 0x0;
        }


        // Send raw bytes to bridge chip
        public byte[] Send(byte[] data)
        {
            HidReport ReportOut = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };
            
            // The 0x01 prefix matches byte 0 of the packets MakePacket builds; the whole input
            // report comes back as it is.
            ReportOut.Data[0] = 0x01;
            Buffer.BlockCopy(data, 0, ReportOut.Data, 1, data.Length);

            bridge.WriteReport(ReportOut, TIMEOUT);

            HidReport ReportIn = bridge.ReadReport(TIMEOUT);

            return ReportIn.Data;
        }


        // Send bytes with a trailing checksum
        public byte[] SendWithCRC(byte[] data)
        {
            // The buffer is 31 bytes: the 0x01 prefix, the caller's data from byte 1, and the CRC
            // high byte at 29 and low byte at 30, computed over bytes 0 to 28. Any data that
            // reaches bytes 29 or 30 is overwritten by the CRC.
            byte[] buff = new byte[31];
            buff[0] = 0x01;
            Buffer.BlockCopy(data, 0, buff, 1, data.Length);

            Checksum.AddChecksum(ref buff);

            HidReport ReportOut = new HidReport(bridge.Capabilities.OutputReportByteLength) { ReportId = 0x00 };
            Buffer.BlockCopy(buff, 0, ReportOut.Data, 0, buff.Length);

            bridge.WriteReport(ReportOut, TIMEOUT);

            HidReport ReportIn = bridge.ReadReport(TIMEOUT);

            if (ReportIn.Exists)
                return ReportIn.Data;
            else
                return null;
        }

        /// <summary>
        /// Layout: 0x01; then the channel in the upper nibble with 0x0B (read) or 0x0A (write)
        /// below it; then the register, the length and length data bytes. Channel 2 writing gives
        /// 0x2A, and a read packet leaves its trailing bytes at zero.
        /// </summary>
        private byte[] MakePacket(int channel, byte register, byte length, byte[] data = null, bool isWrite = false)
        {
            byte code = 0x0B; // this is a read command
            
            if (isWrite)
            {
                code = 0x0A; // write code
            }

            byte[] packet = new byte[length + 4];
            packet[0] = 0x01;
            packet[1] = (byte)((channel << 4) | code);
            packet[2] = register;
            packet[3] = length;

            if (data != null)
            {
                Buffer.BlockCopy(data, 0, packet, 4, length);
            }

            return packet;
        }


        #region Events

        private void BridgeInserted()
        {
            
        }

        private void BridgeRemoved()
        {
            
        }

        #endregion

    }
}
