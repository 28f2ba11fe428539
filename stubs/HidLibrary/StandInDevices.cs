// Plain stand-in for the devices behind the HID library (part of the HidLibrary stand-in): the USB bridge in its
// application and in its HID boot loader, the nodes on its channels with their boot loader, and the cooling device
// that takes text commands. Replies are built from the requests; flashed bytes are stored so a run can be checked
// by reading the image back. Worked out from the boot loader's requests only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary
{
    public abstract class StandInDevice
    {
        public int VendorId = 0x1B1C;
        public int ProductId;

        /// <summary>Requests that never arrive, so no reply comes (e.g. p => true: the device stops answering).</summary>
        public Predicate<byte[]> Lost = p => false;

        /// <summary>The 64-byte input payload answering a 64-byte output payload, or null for none.</summary>
        internal byte[] Answer(byte[] payload)
        {
            return Lost(payload) ? null : Reply(payload);
        }

        protected abstract byte[] Reply(byte[] payload);
    }

    /// <summary>
    /// The bridge: 0x0C02 (or 0x0C00) runs its application with nodes on channels 0-7, 0x0C01 is its HID boot loader.
    /// </summary>
    public class StandInBridge : StandInDevice
    {
        public int AppProductId = 0x0C02;
        public byte BusSpeed = 0x06;
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        public readonly StandInNode[] Nodes = new StandInNode[8];

        public StandInBridge(int productId = 0x0C02)
        {
            ProductId = productId;
            Nodes[0] = new StandInNode(0x38, "Cooling");
        }

        protected override byte[] Reply(byte[] p)
        {
            var r = (byte[])p.Clone();
            if (ProductId == 0x0C01)
            {
                switch (p[1])
                {
                    case 0x49: Encoding.ASCII.GetBytes("HID Bootloader").CopyTo(r, 5); break;
                    case 0x45:
                    case 0x50: Buffer.BlockCopy(p, 5, Flash, p[2] | p[3] << 8, p[4]); break;
                    case 0x52: ProductId = AppProductId; return null;
                }
                return r;
            }
            // Enter the boot loader on its own version's command only: raw FE 75 (0x0C02) or the CRC frame 75 (0x0C00).
            if (ProductId == 0x0C00 ? p[1] == 0x75 : p[1] == 0xFE && p[2] == 0x75)
            {
                ProductId = 0x0C01;
                return r;
            }
            r[1] = 0x00;
            int ch = p[1] >> 4;
            switch (p[1] & 0x0F)
            {
                case 0x0F:
                    r[2] = BusSpeed;
                    for (int i = 0; i < 8; i++) r[14 + i] = (byte)(Nodes[i] != null ? 0x05 : 0xFF);
                    return r;
                case 0x0E:
                    BusSpeed = p[2];
                    return r;
            }
            var node = ch < 8 ? Nodes[ch] : null;
            if (node == null)
            {
                r[1] = 0x10;
                return r;
            }
            switch (p[1] & 0x0F)
            {
                case 0x07: r[2] = node.Id; break;
                case 0x0A: node.Write(p[2], p.Skip(4).Take(p[3]).ToArray()); break;
                case 0x0B:
                    var data = node.Read(p[2], p[3]);
                    r[2] = (byte)data.Length;
                    data.CopyTo(r, 3);
                    break;
            }
            return r;
        }
    }

    /// <summary>A node behind the bridge: register 0x03/0x02 puts it in its boot loader, 0x51 leaves it.</summary>
    public class StandInNode
    {
        public byte Id;
        public string Name;
        public bool InBoot;
        public int Ptr;
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();

        public StandInNode(byte id, string name)
        {
            Id = id;
            Name = name;
        }

        internal void Write(byte reg, byte[] data)
        {
            switch (reg)
            {
                case 0x02:
                case 0x03: InBoot = true; break;
                case 0x45: Ptr = data[0] << 8 | data[1]; break;
                case 0x57:
                    data.CopyTo(Flash, Ptr);
                    Ptr += data.Length;
                    break;
            }
        }

        internal byte[] Read(byte reg, int len)
        {
            var data = new byte[len];
            switch (reg)
            {
                case 0x49:
                    if (InBoot)
                    {
                        new byte[] { 0x82, 0x01, 0x27, 0x00 }.CopyTo(data, 0);
                        Encoding.ASCII.GetBytes(Name.Substring(0, Math.Min(Name.Length, 8))).CopyTo(data, 0x10);
                    }
                    else data[0] = Id;
                    break;
                case 0x52: data = new byte[] { (byte)(Ptr >> 8), (byte)Ptr, 0x00 }; break;
                case 0x51: InBoot = false; break;
            }
            return data;
        }
    }

    /// <summary>
    /// The cooling device on 0x0C04: "load" → "Ready", each S3 record is stored → "Next...", S7 → "Firmware loaded",
    /// "upload" → "Done". Image holds the loaded bytes by address.
    /// </summary>
    public class StandInCooler : StandInDevice
    {
        public readonly Dictionary<long, byte> Image = new Dictionary<long, byte>();

        public StandInCooler()
        {
            ProductId = 0x0C04;
        }

        protected override byte[] Reply(byte[] p)
        {
            var text = Encoding.ASCII.GetString(p, 1, p.Length - 1).Split('\r', '\0')[0];
            var answer = text == "load" ? "Ready" : text == "upload" ? "Done" : text.StartsWith("S7") ? "Firmware loaded" : "Bad data";
            if (text.StartsWith("S3"))
            {
                int count = Convert.ToInt32(text.Substring(2, 2), 16);
                long addr = Convert.ToInt64(text.Substring(4, 8), 16);
                for (int k = 0; k < count - 5; k++) Image[addr + k] = Convert.ToByte(text.Substring(12 + 2 * k, 2), 16);
                answer = "Next...";
            }
            var r = new byte[64];
            Encoding.ASCII.GetBytes(answer).CopyTo(r, 0);
            return r;
        }
    }
}
