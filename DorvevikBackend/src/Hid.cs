using System;
using System.Runtime.InteropServices;

namespace Dorvevik.Backend
{
    /// <summary>
    /// Wraps one native device handle. The packet size and timeout are static and shared by every
    /// instance.
    /// </summary>
    public class Hid
    {
        /// <summary>
        /// Zero until the first Hid is constructed. Each constructor overwrites it.
        /// </summary>
        private static UInt32 packet_size;
        /// <summary>
        /// Zero until Open sets it. It is passed unchanged to hid_send_recv on every exchange.
        /// </summary>
        public static UInt32 TimeOut;

        /* Returns the number of connected HID devices
         */
        public static UInt32 Count
        {
            get
            {
                return HidPinvoke.hid_count();
            }
        }

        // Packet size reported by the HID library
        public static UInt32 Size
        {
            get
            {
                return packet_size;
            }
        }

        /* Native handle of the device
         */
        private readonly IntPtr hid;

        /* Returns the first HID device, or null if there is none
        */
        public static Hid First
        {
            get
            {
                IntPtr hidptr = HidPinvoke.hid_first();
                if (hidptr != IntPtr.Zero)
                {
                    return new Hid(hidptr);
                }
                return null;
            }
        
        }

        // Is the device pointed to by hid open?
        public bool IsConnected
        {
            get
            {
                return HidPinvoke.hid_isopen(hid);
            }
        }

        /* Device path of the Hid device with this handle.
         */
        public string Path
        {
            get
            {
                return Marshal.PtrToStringAnsi(HidPinvoke.hid_path(hid));
            }
        }

        // Get the product ID (Pid) of the Hid device pointed to by the handle...
        public ushort Pid
        {
            get
            {
                return HidPinvoke.hid_pid(hid);
            }
        }

        // Get the vendor ID (Vid) of the Hid device...
        public ushort Vid
        {
            get
            {
                return HidPinvoke.hid_vid(hid);
            }
        }

        /* Gets the version string of the Hid device.
         */
        public string Version
        {
            get
            {
                return Marshal.PtrToStringAnsi(HidPinvoke.hid_version(hid));
            }
        }

        /* Returns the next HID device, or null if there is none
         */
        public Hid Next
        {
            get
            {
                IntPtr hidptr = HidPinvoke.hid_next(hid);
                if (hidptr != IntPtr.Zero)
                {
                    return new Hid(hidptr);
                }
                return null;
            }
        }

        /* Wraps the device handle and reads the packet size from the HID library.
         */
        private Hid(IntPtr handle) 
        {
            hid = handle;
            // Every instance, including those from Next, re-reads the library-wide size.
            packet_size = HidPinvoke.hid_size();
        }

        public void Close()
        {
            HidPinvoke.hid_close(hid);
        }

        /* Sets the default timeout and opens the device with the given vendor and product IDs.
         */
        public static UInt32 Open(int Vid, int Pid)
        {
            // Each Open resets any timeout set earlier.
            TimeOut = 1000;
            // Returns the library status. The Hid objects themselves come only from First and
            // Next.
            return HidPinvoke.hid_open((ushort)Vid,(ushort)Pid);
        }
        
        // actual function to reopen the handle and reinit Hid
        public bool Reopen()
        {
            // Reuses the handle that is still stored after Close.
            return(HidPinvoke.open_hid(hid));
        }

        /* Sends a copy of Out to the device and returns the received data, or null if the library reports an error in Error
         */
        public unsafe byte[] SendReceive(byte[] Out, ref UInt32 Error)
        {
            UInt32 debug_step;
            // The native call gets a pointer but no length, so In must be as long as anything the
            // library writes back, and it matches Out in length. Copying leaves Out unchanged,
            // because the answer overwrites the buffer in place.
            byte[] In = new byte[Out.Length];
            Buffer.BlockCopy(Out, 0, In, 0, Out.Length);
            // fixed pins In so the collector cannot move it during the native call.
            fixed (byte* p = In)
            {
                Error = HidPinvoke.hid_send_recv(hid, p,TimeOut, out debug_step);
            }
            if (Error != 0)
            {
                return null;
            }
            return In;
        }

    }
}
