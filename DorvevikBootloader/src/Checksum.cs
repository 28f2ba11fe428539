using System;
using System.Text;

namespace Dorvevik.Bootloader
{
	/// <summary>
	/// CRC-16 with polynomial 0x1021 and seed 0xFFFF, processed MSB-first. The sum occupies the
	/// last two bytes of the buffer and is not part of the sum.
	/// </summary>
	public static class Checksum
	{
		/// <summary>Represents the polynomial for CRC-16/CCITT</summary>
		private const UInt16 poly = 0x1021;

		/// <summary>The packet index to start calculating the checksum</summary>
		private const int PACKET_INDEX = 0;

		// INITIALVALUE (also known as the Seed value)
		private const UInt16 initialValue = 0xFFFF;

		/// <summary>The table of checksum</summary>
		private static UInt16[] table;

        /// <summary>
        /// Table-driven CRC over all but the last two bytes.
        /// </summary>
		static unsafe UInt16 CalcChecksum(Byte* bytes, int length)
		{
			UInt16 crc = initialValue;

			// Build lookup table from start
			if (!table_built)
			{
				// Built on the first call only and reused by every later call.
				table = new UInt16[256];
				for (int i = 0; i < table.Length; i++)
				{
					UInt16 entry = 0;
					UInt16 data = (UInt16)(i << 8);

					for (int j = 0; j < 8; j++)
					{
						// Each entry is the CRC of byte i shifted into the high half, eight
						// bit-steps at a time.
						if (((entry ^ data) & 0x8000) != 0)
						{
							entry = (UInt16)((entry << 1) ^ poly);
						}
						else
						{
							entry = (UInt16)(entry << 1);
						}
						data = (UInt16)(data << 1);
					}

					table[i] = entry;
				}

				table_built = true;
			}

			// Don't include the last two bytes -- that's where the number goes
			length -= 2;

			for (int i = 0; i < length; i++)
			{
				// One lookup table step per byte
				crc = (UInt16)((crc << 8) ^ table[((crc >> 8) ^ (0xFF & *(bytes++)))]);
			}

			return crc;
		}


        /// <summary>
        /// Adds checksum to byte array
        /// </summary>
        /// <param name="bytes"></param>
		public static unsafe void AddChecksum(ref byte[] bytes)
		{
			int length = bytes.Length;

			fixed(byte *ptr = bytes)
			{
				// the sum
				UInt16 sum = CalcChecksum(ptr, length);
				byte[] sumBytes = System.BitConverter.GetBytes(sum);

				// set the sum
				bytes[bytes.Length - 2] = sumBytes[1];
				bytes[bytes.Length - 1] = sumBytes[0];
			}
		}

		/// <summary>Calculates the checksum, then compares with the given one</summary>
		/// <param name="bytes">The bytes to iterate over</param>
		/// <returns>True, if the checksum is correct, or false</returns>
		public static unsafe bool CheckChecksum(byte[] bytes)
		{
			int length = bytes.Length;

			fixed (byte* ptr = bytes)
			{
				// Calculate, then split into bytes
				UInt16 sum = CalcChecksum(ptr, length);
				byte[] sumBytes = System.BitConverter.GetBytes(sum);
				

				// Not equal? no need to go further (high byte first, as AddChecksum stores it)
				if (bytes[bytes.Length - 2] != sumBytes[1])
					return false;
				if (bytes[bytes.Length - 1] != sumBytes[0])
					return false;

				return true;
			}
		}

		/// <summary>Tell us when we build the table and when not to</summary>
		static bool table_built = false;
	}
}
