using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Dorvevik.Backend;

namespace Dorvevik.Backend
{
    /// <summary>
    /// Thin P/Invoke bindings to the native helper; every handle argument comes from hid_first or
    /// hid_next, and the strings come back as pointers that callers turn into text.
    /// </summary>
    class HidPinvoke
    {
        /// <summary>
		/// Returns the number of HID devices attached
		/// </summary>
		/// <returns></returns>
		[DllImport("SynchronousIO.Native.dll")]
        public static extern uint hid_count();

        /// <summary>
        /// Gets the first HID device that is attached to the computer
        /// </summary>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern IntPtr hid_first();

        /// <summary>
        /// Gets a handle to the next HID device on the computer
        /// </summary>
        /// <param name="hid"></param>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern IntPtr hid_next(IntPtr hid);

        /// <summary>
        /// Returns a boolean value telling you if the device is open
        /// </summary>
        /// <param name="hid"></param>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern bool hid_isopen(IntPtr hid);

        /// <summary>
        /// Returns the path to the HID device
        /// </summary>
        /// <param name="hid"></param>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern IntPtr hid_path(IntPtr hid);

        /// <summary>
        /// Returns the product ID of the HID device
        /// </summary>
        /// <param name="hid"></param>
        /// <returns></returns>
		[DllImport("SynchronousIO.Native.dll")]
        public static extern ushort hid_pid(IntPtr hid);

        /// <summary>
        /// Returns the vendor ID of the HID device
        /// </summary>
        /// <param name="hid"></param>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern ushort hid_vid(IntPtr hid);

		/// <summary>
		/// Returns the report size in bytes shared by every device; Hid reads it once per wrapper
		/// and SimpleIO sizes its outgoing buffer from it.
		/// </summary>
		[DllImport("SynchronousIO.Native.dll")]
		public static extern uint hid_size();

		[DllImport("SynchronousIO.Native.dll")]
		public static extern IntPtr hid_version(IntPtr hid);

		/// <summary>
		/// Sends the buffer and writes the reply into the same buffer, so it must be at least one
		/// report long; a nonzero result means failure and debug_step reports how far it got.
		/// </summary>
		[DllImport("SynchronousIO.Native.dll")]
        unsafe public static extern uint hid_send_recv(IntPtr hid, byte* data, uint timeout, out uint debug_step);

        /// <summary>
        /// Open a hid device for communications
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <returns></returns>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern uint hid_open(ushort vid, ushort pid);

        /// <summary>
        /// Shutdown hid device
        /// </summary>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern void hid_close(IntPtr hid);

        /// <summary>
        /// Opens the device behind an existing handle again, unlike hid_open, which selects by
        /// vendor and product ID.
        /// </summary>
        [DllImport("SynchronousIO.Native.dll")]
        public static extern bool open_hid(IntPtr hid);
    }
}
