/*
 * Shared helpers for the bootloaders: status event types, device and node type codes, an S-record
 * reader and file-name checks tied to a device type. The reader fills a 64 KiB image and records
 * its address range in StartAddress and EndAddress, so it must run before a bootloader loops over
 * that range. CheckFileName builds on GetFileName, which chooses between two name sets by a flag.
 * isMaestro tests an application resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Dorvevik.Bootloader
{
    public class Utils
    {
        /// <summary>
        /// Carries one status text in a public field; the bootloaders' UpdateStatus methods raise
        /// it through StatusAlertEvent.
        /// </summary>
        public class StatusEventArgs : EventArgs
        {
            public string status;
            public StatusEventArgs(string status)
            {
                this.status = status;
            }
        }
        public delegate void StatusAlertEvent(object sender, StatusEventArgs e);

        /// <summary>
        /// Values after StingRay count on from 1: Manta 2, Conga 3, Hydro 4, Refresh 5, Unknown 6.
        /// </summary>
        public enum DeviceType { NotPresent = 0, StingRay = 1, Manta, Conga, Hydro, Refresh, Unknown };
        /// <summary>
        /// Implicit values continue from the last explicit one: ElmetecManta = 0x38, ElmetecConga
        /// = 0x39, ElmetecH100 = 0x3A, IxriTixManta = 0x58, IxriTixConga = 0x59.
        /// </summary>
        public enum NodeType : int { ElmetecPSU = 0x01, ElmetecAFP = 0x03, ElmetecH80 = 0x37, ElmetecManta, ElmetecConga, ElmetecH100, IxriTixOmni = 0x57, IxriTixManta, IxriTixConga, NotPresent = 0xFF };

        /// <summary>
        /// The IIC bootloader counts full passes and page-write failures separately against this
        /// limit, and the 21st of either aborts the update.
        /// </summary>
        public const int ERR_THRESHOLD = 20;
        /// <summary>
        /// Covers the full 16-bit address range of S1 records.
        /// </summary>
        public const int SIZE_ROM = 0x10000;

        /// <summary>
        /// Start above end marks an empty range. ReadS19File resets them for each file, then widens
        /// them, and the bootloaders clamp EndAddress after reading.
        /// </summary>
        public static volatile int StartAddress = 0xFFFF;
        public static volatile int EndAddress = 0x0000;

        /// <summary>
        /// Only S1 lines are read, and their address is four hex digits starting at index 4; other
        /// record types are skipped.
        /// </summary>
        public const string LINE_TAG = "S1";
        public const int ADDR_LENGTH = 4;
        public const int PACKET_SIZE = 32;

        /// <summary>
        /// Returns a SIZE_ROM image preset to FillValue, with each S1 data byte placed at its
        /// address and addresses past 0xFFFF wrapping to the start. Throws when the file is
        /// missing, and throws BadImageFormatException, naming the zero-based line index, when a
        /// line's checksum fails.
        /// </summary>
        public static byte[] ReadS19File(string FileName, byte FillValue = 0x00)
        {

            if (!System.IO.File.Exists(FileName))
            {
                throw new Exception("File not found.");
            }

            byte[] tmpBin = new byte[SIZE_ROM];
            StartAddress = 0xFFFF;
            EndAddress = 0x0000;

            int i;

            for (i = 0; i < SIZE_ROM; i++)
            {
                tmpBin[i] = FillValue;
            }

            string[] Lines = System.IO.File.ReadAllLines(FileName);

            for (int j = 0; j < Lines.Length; j++)
            {
                string ln = Lines[j];
                if (ln.StartsWith(LINE_TAG))
                {
                    // The count is at index 2, the address at 4 and the data from 8, with the
                    // checksum after the data; len is the count minus the two address bytes and
                    // the checksum byte.
                    int addr = System.Convert.ToInt32(ln.Substring(ADDR_LENGTH, ADDR_LENGTH), 16);

                    int len = System.Convert.ToInt32(ln.Substring(2, 2), 16) - 3;

                    byte checksum = System.Convert.ToByte(ln.Substring(8 + (len * 2), 2), 16);

                    // The sum starts with the count (len + 3) and both address bytes; the int addr
                    // adds its low byte plus multiples of 256, which the byte cast drops.
                    byte sum = (byte)(len + addr + (addr >> 8) + 3);

                    if (addr < StartAddress)
                        StartAddress = addr;

                    // EndAddress is one past the last byte, so it can exceed 0xFFFF; the
                    // bootloaders clamp it.
                    if (addr + len > EndAddress)
                        EndAddress = addr + len;

                    for (int k = 0; k < len; k++)
                    {
                        byte val = System.Convert.ToByte(ln.Substring(8 + (k * 2), 2), 16);
                        tmpBin[(addr + k) % SIZE_ROM] = val;
                        sum += val;
                    }


                    // Example: S1050100AABB94 gives len 2 and addr 0x100. The sum is 5 + 0x00 +
                    // 0x01 = 6, plus 0xAA and 0xBB gives 0x6B after wrapping, and 0x6B ^ 0xFF =
                    // 0x94 matches the last field. StartAddress becomes 0x100 and EndAddress
                    // 0x102.
                    sum ^= 0xff;


                    if (sum != checksum)
                    {
                        throw new BadImageFormatException("S19 has bad checksum on line " + j + "; expected " + checksum.ToString("X2") + ", found " + sum.ToString("X2") + ".");
                    }


                }

            }

            return tmpBin;

        }


        /// <summary>
        /// Returns a file-name prefix for the device type from one of two sets chosen by isMaestro;
        /// types without a case, and Hydro in the first set, give an empty string.
        /// </summary>
        public static string GetFileName(DeviceType devType, bool isMaestro = false)
        {
            
            string name = "";

            if(isMaestro)
            {
                switch(devType)
                {
                    case DeviceType.StingRay:
                        name = "CoolITCIBridgeFW";
                        break;
                    case DeviceType.Conga:
                        name = "CoolITCILEDFW";
                        break;
                    case DeviceType.Manta:
                        name = "CoolITCIFanFW";
                        break;
                }
            }
            else
            {
                switch (devType)
                {
                    case DeviceType.StingRay:
                        name = "ElmetecLinkUSBFW";
                        break;
                    case DeviceType.Conga:
                        name = "ElmetecLinkLightingFW";
                        break;
                    case DeviceType.Manta:
                        name = "ElmetecLinkCoolingFW";
                        break;
                    case DeviceType.Hydro:
                        name = "ElmetecLinkHydroFW";
                        break;
                }
            }


            return name;
        }
        /// <summary>
        /// Checks if file name contains info that is specific to the device
        /// </summary>
        /// <param name="node"></param>
        /// <param name="fName"></param>
        /// <returns></returns>
        public static bool CheckFileName(Utils.DeviceType node, string fName, string fExt)
        {
            bool fNameContains = false;

            // Split always yields at least one part; part 0 is the name up to the first underscore
            // or dot.
            string[] fNameSplit = fName.Split('_', '.');

            // First check, for .s19 in any case: part 0 must contain the prefix GetFileName
            // returns with isMaestro false, or for Refresh the text H80i or H100i.
            if (fExt.ToLowerInvariant() == ".s19")
            {
                switch (node)
                {
                    case DeviceType.Unknown:
                        break;
                    case DeviceType.StingRay:
                        if (fNameSplit[0].Contains(GetFileName(DeviceType.StingRay)))
                        {
                            fNameContains = true;
                        }
                        break;
                    case DeviceType.Manta:
                        if (fNameSplit[0].Contains(GetFileName(DeviceType.Manta)))
                        {
                            fNameContains = true;
                        }
                        break;
                    case DeviceType.Conga:
                        if (fNameSplit[0].Contains(GetFileName(DeviceType.Conga)))
                        {
                            fNameContains = true;
                        }
                        break;
                    case DeviceType.Hydro:
                        if (fNameSplit[0].Contains(GetFileName(DeviceType.Hydro)))
                        {
                            fNameContains = true;
                        }
                        break;
                    case DeviceType.Refresh:
                        if (fNameSplit[0].Contains("H80i") || fNameSplit[0].Contains("H100i"))
                        {
                            fNameContains = true;
                        }
                        else
                        {
                            fNameContains = false;
                        }
                        break;
                    default:
                        break;
                }
            }

            // Second check, reached when the first fails: the name must be a structured name that
            // reduces to exactly five parts, and any other extension fails at once.
            if (!fNameContains)
            {
                if (fExt.ToLowerInvariant() != ".s19")
                    return false;

                // Example: A_Cooling_4K_v12_345_678.s19 splits into 7 parts; dropping s19 leaves
                // 6, and dropping the size leaves A, Cooling, v12, 345, 678. Seven parts without a
                // trailing s19 never reach five and fall through to false.
                var splits = new List<string>(fName.Split('_', '.'));

                if (splits.Count >= 5 && splits.Count <= 7)
                {
                    // Brand_Type[_Size]_vVersion_Build_PartId.s19

                    // First, kill ".s19", if it exists
                    if (splits[splits.Count - 1].ToLowerInvariant() == "s19")
                        splits.RemoveAt(splits.Count - 1);

                    // kill the virtual size in the middle
                    if (splits.Count == 6)
                        splits.RemoveAt(2);

                    if (splits.Count == 5)
                    {
                        // brand name
                        if (splits[0] != "CLink")
                            return false;

                        // version?
                        if (!splits[2].StartsWith("v") || splits[2].Length == 1)
                            return false;
                        // Version, build and part id must each parse as Int32; v on its own is
                        // rejected, and v12 parses to 12.
                        int temp;
                        if (!Int32.TryParse(splits[2].Substring(1), out temp))
                            return false;

                        // build number
                        if (!Int32.TryParse(splits[3], out temp))
                            return false;

                        // PART ID
                        if (!Int32.TryParse(splits[4], out temp))
                            return false;



                        // Type
                        switch (node)
                        {
                            // Part 1 must name the type exactly; a type with no case here, such as
                            // Unknown, passes on the other parts alone.
                            case DeviceType.StingRay:
                                if (splits[1] != "USB")
                                {
                                    return false;
                                }
                                break;
                            case DeviceType.Manta:
                                if (splits[1] != "Cooling")
                                {
                                    return false;
                                }
                                break;
                            case DeviceType.Conga:
                                if (splits[1] != "Lighting")
                                {
                                    return false;
                                }
                                break;
                            case DeviceType.Hydro:
                                if (splits[1] != "Hydro")
                                {
                                    return false;
                                }
                                break;
                            case DeviceType.Refresh:
                                if (!splits[1].StartsWith("H"))
                                {
                                    return false;
                                }
                                else
                                {
                                    if (!splits[1].EndsWith("i"))
                                    {
                                        return false;
                                    }
                                    // Refresh needs H, a number, then i: H100i gives Substring(1,
                                    // 3) = 100, while Hi leaves an empty string that fails to
                                    // parse.
                                    if (!Int32.TryParse(splits[1].Substring(1, splits[1].Length - 2), out temp))
                                    {
                                        return false;
                                    }
                                }
                                break;

                        }


                        return true;
                    }



                }
            }

            return fNameContains;
        }

        /// <summary>
        /// Checks AppName to see if we are on maestro or link version so we can load 
        /// the correct MCU version
        /// </summary>
        /// <returns></returns>
        public static bool isMaestro()
        {
            bool retVal = false;
            // FindResource throws if no APP_NAME resource exists; the comparison is exact and
            // case-sensitive.
            string curAppName = System.Windows.Application.Current.FindResource("APP_NAME").ToString();
            if (curAppName == "Maestro")
            {
                retVal = true;
            }

            return retVal;
        }
    }
}
