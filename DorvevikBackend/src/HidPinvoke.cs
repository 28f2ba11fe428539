/*
 * Declares the UsbClink.dll entry points that Hid wraps: enumeration as a chain of IntPtr handles
 * from hid_first and hid_next, per-handle queries, open and close, and the buffer exchange. Hid
 * turns a zero handle into null and reads hid_path and hid_version as ANSI strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvevik.Backend
{
    internal class HidPinvoke
    {
        [DllImport("UsbClink.dll", EntryPoint = "hid_count")]
        public static extern UInt32 hid_count();

        /* access USB:
         */           
        [DllImport("UsbClink.dll", EntryPoint = "hid_first")]
        public static extern IntPtr hid_first();

        [DllImport("UsbClink.dll", EntryPoint = "hid_next")]
        public static extern IntPtr hid_next(IntPtr hid);

        [DllImport("UsbClink.dll", EntryPoint = "hid_isopen")]
        public static extern bool hid_isopen(IntPtr hid);

        [DllImport("UsbClink.dll", EntryPoint = "hid_path")]
        public static extern IntPtr hid_path(IntPtr hid);

        [DllImport("UsbClink.dll", EntryPoint = "hid_pid")]
        public static extern ushort hid_pid(IntPtr hid);

        [DllImport("UsbClink.dll", EntryPoint = "hid_vid")]
        public static extern ushort hid_vid(IntPtr hid);

        /// <summary>
        /// Takes no handle; every Hid constructor stores the result in one static field, which
        /// SimpleIO uses as its report length.
        /// </summary>
        [DllImport("UsbClink.dll", EntryPoint = "hid_size")]
        public static extern UInt32 hid_size();

        [DllImport("UsbClink.dll", EntryPoint = "hid_version")]
        public static extern IntPtr hid_version(IntPtr hid);

        /* Sends the buffer to the device and receives the answer into the same buffer
         */
        [DllImport("UsbClink.dll", EntryPoint = "hid_send_recv")]
        public unsafe static extern UInt32 hid_send_recv(IntPtr hid, byte* data, UInt32 timeout, out UInt32 debug_step);

        /// <summary>
        /// Returns a UInt32 rather than a handle; Hid.Open passes it through after setting the
        /// shared TimeOut to 1000.
        /// </summary>
        [DllImport("UsbClink.dll", EntryPoint = "hid_open")]
        public unsafe static extern UInt32 hid_open(ushort vid, ushort pid);

        [DllImport("UsbClink.dll", EntryPoint = "hid_close")]
        public static extern void hid_close(IntPtr hid);

        [DllImport("UsbClink.dll", EntryPoint = "open_hid")]
        public static extern bool open_hid(IntPtr hid);

    }
}
