/*
 * Serializes Command structs into one HID report, exchanges it through Hid.SendReceive and parses
 * the reply into one Return per answered command. ReadWrite(params Command[]) drives the path:
 * MakePacket packs the commands and returns the first command's index, RawReadWrite exchanges the
 * report, and ParsePacket checks the reply against the same commands and that index. The index
 * counter persists across calls, so successive packets carry different indices. ParsePacket also
 * keeps per-type error counts and half-decaying rates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorvevik.Backend;
using System.Runtime.ExceptionServices;

namespace Dorvevik.Backend
{
    unsafe public class SimpleIO
    {
        /// <summary>
        /// Set by the constructor when the device Pid is 0x0c04; when true, MakePacket reserves
        /// byte 0 for a length prefix.
        /// </summary>
        public bool NewProtocol = false;
        public int ReportLength;

        private Hid hid;

        /// <summary>
        /// Size codes are all even, leaving bit 0 free for the read flag; SmbRegisters (0xe) masks
        /// bits 1 to 3 to pull the size back out of a command byte.
        /// </summary>
        public enum CommandSize
        {
            SmbQuick = 0x2,
            SmbByte = 0x4,
            SmbCmdByte = 0x6,
            SmbCmdWord = 0x8,
            SmbCmdBlock = 0xa,
            SmbCmdProto = 0xc,
            SmbRegisters = 0xe
        }

        public enum CommandType
        {
            SmbRead = 0x0,
            SmbWrite = 0x1,
            SmbAddLength = 0x2,
        }

        public struct Command
        {
            internal CommandSize Size;
            internal CommandType Type;
            internal byte Channel, Register;
            internal byte[] Data;
            internal int Length;

            /// <summary>
            /// Channel 0xff shifted left by 4 and cut to a byte leaves 0xF0, so a read built here
            /// packs as 0xF0 | 0x0C | 1 = 0xFD.
            /// </summary>
            public Command(CommandType type)
            {
                Channel = 0xff;
                Register = 0xff;
                Size = CommandSize.SmbCmdProto;
                Type = type;
                Data = null;
                Length = 0;
            }

            public Command(int channel, CommandSize size, int register)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = size;
                Type = CommandType.SmbRead;
                Data = null;
                Length = 0;
            }

            /// <summary>
            /// blockLength only sizes the reply reservation in GetReadLength and the length byte
            /// MakePacket sends.
            /// </summary>
            public Command(int channel, CommandSize size, int register, int blockLength)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = size;
                Type = CommandType.SmbRead;
                Data = null;
                Length = blockLength;
            }

            public Command(int channel, int register, byte data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdByte;
                Type = CommandType.SmbWrite;
                Data = new byte[] { data };
                Length = 1;
            }

            /// <summary>
            /// BitConverter yields the two bytes in the machine's byte order.
            /// </summary>
            public Command(int channel, int register, short data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdWord;
                Type = CommandType.SmbWrite;
                Data = BitConverter.GetBytes(data);
                Length = 2;
            }

            /// <summary>
            /// Length comes from the array, so the whole array is sent; a null array throws
            /// NullReferenceException here.
            /// </summary>
            public Command(int channel, int register, byte[] data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdBlock;
                Type = CommandType.SmbWrite;
                Data = data;
                Length = data.Length;
            }
        }

        public struct Return
        {
            public int Status;
            public byte[] Data;
        }

        private int GetWriteLength(Command cmd)
        {
            int isWrite = (cmd.Type == CommandType.SmbWrite) ? 1 : 0;
            int extra = 0;
            int dataLength = cmd.Length;

            switch (cmd.Size)
            {
                case CommandSize.SmbQuick:
                    return 2;

                case CommandSize.SmbByte:
                    return 2 + (isWrite & 1 + extra);

                case CommandSize.SmbCmdByte:
                    return 3 + (isWrite & 1 + extra);

                case CommandSize.SmbCmdWord:
                    return 3 + (isWrite & 2 + extra);

                case CommandSize.SmbCmdBlock:
                    return 4 + (isWrite & dataLength + extra);

                case CommandSize.SmbCmdProto:
                    return 4 + extra;
            }

            return 0;
        }

        /// <summary>
        /// Index and status, then the payload a read expects back. A block read of 10 reserves
        /// 2 + 1 + 10 = 13, the extra byte being the length prefix.
        /// </summary>
        private int GetReadLength(Command cmd)
        {
            // isRead zeroes the payload for writes, so a write reserves only 2 bytes while a word
            // read reserves 2 + 2 = 4.
            int isRead = (cmd.Type == CommandType.SmbRead) ? 1 : 0;
            int extra = 0;
            int dataLength = cmd.Length;

            switch (cmd.Size)
            {
                case CommandSize.SmbQuick:
                    return 3;

                case CommandSize.SmbByte:
                case CommandSize.SmbCmdByte:
                    return 2 + isRead * (1 + extra);

                case CommandSize.SmbCmdWord:
                    return 2 + isRead * (2 + extra);

                case CommandSize.SmbCmdBlock:
                    return 2 + isRead * (1 + dataLength + extra);

                case CommandSize.SmbCmdProto:
                    return 5 + extra;
            }

            return 0;
        }

        /// <summary>
        /// Next command index; it starts at 20 and wraps back to 20 after 255, so it is never 0,
        /// the byte that ends reply parsing.
        /// </summary>
        int index = 20;
        object idxLocker = new object();

        enum ErrorType
        {
            NullData,
            MismatchedIndex,
            PacketTooLong,
            StatusError,
            ReadWriteMismatch,
            DataSizeMismatch,
            ErrorTypeCount,
        }

        /// <summary>
        /// Counts per ErrorType since the last window; errorRate holds six slots, one per type, at
        /// -1 until the first window closes.
        /// </summary>
        ulong[] errorCount = new ulong[(int)ErrorType.ErrorTypeCount];
        double averageErrorRate = -1;
        double[] errorRate = { -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// Returning null lets each failure check end ParsePacket with null, so a caller gets no
        /// partial results from a failed packet.
        /// </summary>
        List<Return> LogError(ErrorType type)
        {
            errorCount[(int)type]++;
            return null;
        }

        ulong packetCount = 0;

        List<Return> ParsePacket(Command[] commands, byte expectedIndex, byte[] returnData)
        {
            var result = new List<Return>();

            // Index 0
            int position = 0;

            // Index for real commands
            int cmdIdx = 0;

            // Counted before any validation, so failed packets also move the window.
            packetCount++;

            // Every 100 packets, each per-type rate is averaged with the latest window's count, so
            // older windows fade by half each time. -1 means no history yet.
            if (packetCount > 100)
            {
                ulong totalErrors = 0;

                for (int i = 0; i < (int)ErrorType.ErrorTypeCount; i++)
                {
                    totalErrors += errorCount[i];

                    if (errorRate[i] == -1)
                        errorRate[i] = errorCount[i];
                    else
                    {
                        errorRate[i] += errorCount[i];
                        errorRate[i] /= 2;
                    }

                    errorCount[i] = 0;
                }

                if (averageErrorRate == -1)
                    averageErrorRate = totalErrors;
                else
                {
                    averageErrorRate += totalErrors;
                    averageErrorRate /= 2;
                }

                packetCount = 0;
            }

            // The reply must be exactly 64 bytes, whatever ReportLength is.
            if ((returnData == null) || (returnData.Length != 64))
                return LogError(ErrorType.NullData);

            // Byte 0 is the first entry's index and must equal the value MakePacket returned.
            if (expectedIndex != returnData[0]) return LogError(ErrorType.MismatchedIndex);

            // The condition consumes each entry's index byte; a zero byte or the buffer's end
            // stops parsing, so fewer entries than commands just gives a shorter list.
            while ((position < returnData.Length) && (returnData[position++] != 0))
            {
                if (cmdIdx == commands.Length)
                    return LogError(ErrorType.PacketTooLong);

                var parsedReturn = new Return();

                byte cmdByte = returnData[position++];
                // In the reply, bits 4 to 6 hold status where the request held the channel; 0x29
                // decodes as status 2, size 0x8, read.
                parsedReturn.Status = (cmdByte >> 4) & 0x7;

                if (parsedReturn.Status != 0)
                    return LogError(ErrorType.StatusError);

                bool read = ((cmdByte & 0x01) == 0x01);

                if (read)
                {
                    if (commands[cmdIdx].Type != CommandType.SmbRead) return LogError(ErrorType.ReadWriteMismatch);
                    // The size bits must equal the size code of the command at the same position.
                    if ((cmdByte & (int)CommandSize.SmbRegisters) != (int)commands[cmdIdx].Size) return LogError(ErrorType.DataSizeMismatch);

                    // SmbQuick reads match no case, so Data stays null and no bytes are consumed.
                    switch ((CommandSize)(cmdByte & (int)CommandSize.SmbRegisters))
                    {
                        case CommandSize.SmbByte:
                        case CommandSize.SmbCmdByte:
                            parsedReturn.Data = new byte[1];
                            parsedReturn.Data[0] = returnData[position++];
                            break;

                        case CommandSize.SmbCmdWord:
                        case CommandSize.SmbCmdProto:
                            parsedReturn.Data = new byte[2];
                            parsedReturn.Data[0] = returnData[position++];
                            parsedReturn.Data[1] = returnData[position++];
                            break;

                        case CommandSize.SmbCmdBlock:
                            // Block lengths above 32 fail the whole packet.
                            byte length = returnData[position++];

                            // sanity check
                            if (length > 32)
                                return LogError(ErrorType.DataSizeMismatch);

                            parsedReturn.Data = new byte[length];
                            // If the length runs past the 64-byte buffer, BlockCopy throws
                            // ArgumentException instead of logging an error.
                            Buffer.BlockCopy(returnData, position, parsedReturn.Data, 0, length);

                            position += length;
                            break;
                    }
                }
                else
                {
                    if (commands[cmdIdx].Type == CommandType.SmbRead) return LogError(ErrorType.ReadWriteMismatch);
                    // Write entries consume nothing past the index and command byte and get this
                    // fixed two-byte Data.
                    parsedReturn.Data = new byte[2] { 0xac, 0xe1 };
                }

                result.Add(parsedReturn);
                cmdIdx++;
            } // while

            return result;
        }

        byte MakePacket(byte[] packet, params Command[] commands)
        {
            int position = 0;
            int readLength = 0;

            // The index the first command will get, which ParsePacket expects at reply byte 0.
            byte packetIndex = (byte)index;

            if (NewProtocol)
            {
                position = 1;
            }

            // Build the command queue
            for (int i = 0; i < commands.Length; i++)
            {
                Command cmd = commands[i];

                byte[] smbMsg = new byte[256];
                int count = 0;

                // Running total of reply bytes the commands reserve; exceeding the report length
                // throws instead of truncating.
                readLength += GetReadLength(cmd);
                if (readLength > packet.Length)
                    throw new Exception("Read packet expected to be too long; truncated at command " + cmd.ToString());

                // Each command takes its own index, so an N-command packet advances the counter by
                // N.
                smbMsg[count++] = (byte)(index++);

                if (index > 0xff)
                    index = 20;

                // Channel in the high nibble, size code in bits 1 to 3, read flag in bit 0:
                // channel 2 word read gives (2 << 4) | 8 | 1 = 0x29.
                smbMsg[count++] = (byte)((cmd.Channel << 4) | ((int)cmd.Size) | (cmd.Type == CommandType.SmbRead ? 1 : 0));

                // Enum values compare numerically, so SmbQuick and SmbByte send no register and
                // every larger code does.
                if (cmd.Size >= CommandSize.SmbCmdByte)
                    smbMsg[count++] = cmd.Register;

                // The length byte is sent for block reads and block writes alike.
                if (cmd.Size == CommandSize.SmbCmdBlock)
                    smbMsg[count++] = (byte)cmd.Length;

                if (cmd.Type == CommandType.SmbWrite)
                {
                    Buffer.BlockCopy(cmd.Data, 0, smbMsg, count, cmd.Length);
                    count += cmd.Length;
                }

                // Using >= means the packet's last byte is never written.
                if ((position + count) >= packet.Length)
                    throw new Exception("Write packet too long; truncated at command " + cmd.ToString());

                Buffer.BlockCopy(smbMsg, 0, packet, position, count);
                position += count;
            } // loop through commands

            // The prefix counts only command bytes: two 3-byte commands end at position 7, giving
            // 6.
            if (NewProtocol)
                packet[0] = (byte)(position - 1);

            return packetIndex;
        }
        
        /// <summary>
        /// Lets the catch below also take corrupted-state exceptions, such as access violations
        /// from native code, on .NET Framework; every failure yields null after tracing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private byte[] RawReadWrite(byte[] outReport)
        {
            if (!hid.IsConnected)
                return null;

            try
            {
                uint error = 0;
                // The native error code is dropped here; a nonzero code already makes SendReceive
                // return null.
                return hid.SendReceive(outReport, ref error);
            }
            catch (Exception)
            {
                ConsoleTrace.TraceInformation("Read write failed");
            }

            return null;
        }

        /// <summary>
        /// Sends the bytes as given, with no packet building or parsing.
        /// </summary>
        public byte[] ReadWrite(byte[] outReport)
        {
            return RawReadWrite(outReport);
        }

        public List<Return> ReadWrite(List<Command> commands)
        {
            return ReadWrite(commands.ToArray());
        }

        /// <summary>
        /// Returns null when the device is not connected, the exchange fails or the reply fails any
        /// check; exceptions from MakePacket reach the caller.
        /// </summary>
        public List<Return> ReadWrite(params Command[] commands)
        {
            List<Return> ret = null;
            byte[] outPacket = new byte[ReportLength];
            byte[] inPacket = null;

            byte index = MakePacket(outPacket, commands);
            inPacket = RawReadWrite(outPacket);

            // build return commands 
            if (inPacket != null)
                ret = ParsePacket(commands, index, inPacket);

            return ret;
        }

        public SimpleIO (Hid hid)
        {
            this.hid = hid;
            NewProtocol = (hid.Pid == 0x0c04);
            // Hid.Size is static and set by every Hid constructor, so this reads the size from the
            // latest Hid created.
            ReportLength = (int)Hid.Size;
        }

        public bool IsConnected
        {
            get { return hid.IsConnected; }
        }
    }
}
