/*
 * Wraps a native HID library: First and Next walk attached devices, each wrapping a native handle,
 * while Open, SendReceive, Close and Reopen drive communication. TimeOut and packet_size are
 * static, so every instance shares them; call Open before SendReceive so TimeOut is not left at
 * zero.
 */
using System;
using Dorvevik.Backend;
using System.Runtime.InteropServices;

namespace Dorvevik.Backend
{
    public class Hid
    {
        /// <summary>
        /// Set by every constructor call from hid_size, so Size stays 0 until the first Hid is
        /// created.
        /// </summary>
        private static uint packet_size = 0;

		public static uint TimeOut;

		private IntPtr hid;
        public static uint Count { get { return HidPinvoke.hid_count(); } }
        public static uint Size { get { return packet_size; } }
        public bool IsConnected { get { return HidPinvoke.hid_isopen(hid); } }
        public string Path { get { return Marshal.PtrToStringAnsi(HidPinvoke.hid_path(hid)); } }
        public ushort Pid { get { return HidPinvoke.hid_pid(hid); } }
        public ushort Vid { get { return HidPinvoke.hid_vid(hid); } }
        public string Version { get { return Marshal.PtrToStringAnsi(HidPinvoke.hid_version(hid)); } }

        public static Hid First { get { IntPtr ptr = HidPinvoke.hid_first(); return (ptr == IntPtr.Zero) ? null : new Hid(ptr); } }
        public Hid Next
        {
            get
            {
                IntPtr ptr = HidPinvoke.hid_next(hid);
                return (ptr == IntPtr.Zero) ? null : new Hid(ptr);
            }
        }

        private Hid(IntPtr handle)
        {
            hid = handle;
			packet_size = HidPinvoke.hid_size();
        }

        public void Close() { HidPinvoke.hid_close(hid); }

		/// <summary>
		/// The native call receives a pinned copy of Out and writes the reply into it, so the reply
		/// has Out's length and Out is untouched; nonzero Error gives null.
		/// </summary>
		unsafe public byte[] SendReceive(byte[] Out, ref uint Error)
		{
			uint debug = 0;
			byte[] In = new byte[Out.Length];
			Buffer.BlockCopy(Out, 0, In, 0, Out.Length);

			fixed (byte* ptr = In)
				Error = HidPinvoke.hid_send_recv(hid, ptr, TimeOut, out debug);

			if (Error != 0)
				return null;
			return In;
		}

        public static uint Open(int Vid, int Pid)
        {
			// Sets the shared timeout that every later SendReceive passes to the native call.
			TimeOut = 1000;

            return HidPinvoke.hid_open((ushort)Vid, (ushort)Pid);
        }

        public bool Reopen() { return HidPinvoke.open_hid(hid); }
    }
}
