using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Dorvevik.Backend
{
    public class SimpleIO
    {
        /// <summary>
        /// Sizes are even, which leaves bit 0 of the header byte for the read flag. SmbRegisters
        /// (0x0E) masks bits 1–3, which hold the size.
        /// </summary>
        public enum CommandSize { SmbQuick = 0x2, SmbByte = 0x4, SmbCmdByte = 0x6, SmbCmdWord = 0x8, SmbCmdBlock = 0xA, SmbCmdProto = 0xC, SmbRegisters = 0x0E };
        public enum CommandType { SmbRead = 0x0, SmbWrite = 0x1, SmbAddLength = 0x2 };

        // Command objects for SimpleIO read write commands
        public struct Command
        {
            /* Size = SMBus transaction size
             * Type = read / write / add length
             * Channel = chip select of the on-board chip
             * Register = register address for read / write
             * Length = number of data bytes
             * Data = data to write
             */
            internal CommandSize Size;
            internal CommandType Type;
            internal byte Channel;
            internal byte Register;
            internal byte[] Data;
            internal int Length;


            /* Protocol command of the given type, without channel, register or data
             */
            public Command(CommandType type)
            {
                // Only the low four bits of 0xff reach the header, giving an upper nibble of 0xF.
                // The register byte 0xff is still sent, because SmbCmdProto is at least
                // SmbCmdByte.
                Channel = 0xff;
                Register = 0xff;
                Size = CommandSize.SmbCmdProto;
                Type = type;
                Data = null;
                Length = 0;
            }

            /* Read command: Device (on which Channel), size and register
             */
            public Command(Int32 channel, CommandSize size, Int32 register)
            {
                // Only the low four bits of the channel survive into the header byte, so channels
                // 0–15 are the distinct ones.
                Channel = (byte)channel;
                Register = (byte)register;
                Size = size;
                Type = CommandType.SmbRead;
                Data = null;
                Length = 0;
            }

            // Read command with a block length
            public Command(Int32 channel, CommandSize size, Int32 register, Int32 blockLength)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = size;
                Type = CommandType.SmbRead;
                Data = null;
                Length = blockLength;
            }

            /* Write command for a single byte
             */
            public Command(Int32 channel, Int32 register, byte data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdByte;
                Type = CommandType.SmbWrite;
                Data = new byte[] { data };
                Length = 1;
            }

            /* Write command for a word (2 bytes)
             */
            public Command(Int32 channel, Int32 register, Int16 data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdWord;
                Type = CommandType.SmbWrite;
                // BitConverter uses machine byte order, which puts the low byte first on x86.
                Data = BitConverter.GetBytes(data);
                Length = 2;
            }

            /* Write command for a block of bytes
             */
            public Command(Int32 channel, Int32 register, byte[] data)
            {
                Channel = (byte)channel;
                Register = (byte)register;
                Size = CommandSize.SmbCmdBlock;
                Type = CommandType.SmbWrite;
                Data = data;
                // A null array throws here. Length is later sent as a single byte.
                Length = data.Length;
            }
        }

        // .Status (int) and .Data (byte[]) containers for errors and command returns
        public struct Return
        {
            /// <summary>
            /// Only 0 is ever returned, because a non-zero status discards the whole packet. Data
            /// stays null for SmbQuick reads.
            /// </summary>
            public Int32 Status;
            public byte[] Data;
        }

        // Communication error types, counted in errorCount.
        private enum ErrorType { NullData = 0, MismatchedIndex = 1, PacketTooLong = 2, StatusError = 3, ReadWriteMismatch = 4, DataSizeMismatch = 5, ErrorTypeCount = 6 };


        public bool NewProtocol;
        public int ReportLength;
        /* Hid device used for writing / reading packets.
         */
        private readonly Hid hid;
        /* Number of packets parsed since the error rates were last updated.
         */
        private UInt64 packetCount;
        /// <summary>
        /// Indices run from 20 to 254 and then wrap to 20, so an index byte is never the zero that
        /// ends parsing.
        /// </summary>
        private Int32 index = 0x14;
        /* For each error type, errorCount stores the number of errors since the last rate update.
         */
        private readonly UInt64[] errorCount = new UInt64[(int)ErrorType.ErrorTypeCount];
        /* Running average of the total error count per 100 packets.
         */
        private double averageErrorRate = -1;
        // Running average of the error count per error type
        private readonly double[] errorRate = { -1, -1, -1, -1, -1, -1 };

        /* Constructor for SimpleIO: requires an opened Hid device.
         * Also reads how many bytes the device sends in a single packet.
         */
        public SimpleIO(Hid hid)
        {
            this.hid = hid;
            // Decided once from the product ID. In the new protocol, byte 0 of each outgoing
            // packet is a length.
            NewProtocol = hid.Pid == 0x0C04;
            // Copied once, so a later Hid construction does not change it.
            ReportLength = (int)Hid.Size;
        }

        // Returns whether the Hid device is open. 
        public bool IsConnected
        {
            get
            {
                return hid.IsConnected;
            }
        }

        /* Use the command inputs to calculate the expected data length the device should return.
         */
        private int GetReadLength(Command cmd)
        {
            int isRead = (cmd.Type == CommandType.SmbRead ? 1 : 0);
            int read_extra = 0;
            int block_length = cmd.Length;

            // Index and status, then a read's data (a block's with its length byte): every byte,
            // word or block write counts 2, since isRead is 0. Protocol commands count 5, and an
            // unknown size counts 0.
            if (cmd.Size == CommandSize.SmbQuick) return 3;
            if (cmd.Size == CommandSize.SmbByte) return 2 + isRead * (1 + read_extra);
            if (cmd.Size == CommandSize.SmbCmdByte) return 2 + isRead * (1 + read_extra);
            if (cmd.Size == CommandSize.SmbCmdWord) return 2 + isRead * (2 + read_extra);
            if (cmd.Size == CommandSize.SmbCmdBlock) return 2 + isRead * (1 + block_length + read_extra);
            if (cmd.Size == CommandSize.SmbCmdProto) return 5 + read_extra;
            return 0;
        }

        // Logs a warning and counts the error
        private List<Return> LogError(ErrorType type)
        {
            ConsoleTrace.TraceWarning("SimpleIO communication error: " + type);
            errorCount[(int)type]++;
            // Returning null lets callers write return LogError(...), so one failure discards
            // every result already parsed from the packet.
            return null;
        }

        /* Parses a response packet into one Return per command, checking index, status and read/write agreement.
         */
        private List<Return> ParsePacket(Command[] commands, byte expectedIndex, byte[] returnData)
        {
            // The response has as many bytes as the request, ReportLength, so any ReportLength
            // other than 0x40 makes every packet fail as NullData.
            var result = new List<Return>();
            int position = 0;
            int commandIndex = 0;

            // Counted before any check, so rejected packets also count toward the window.
            packetCount++;
            // every 100 packets, fold the error counts into the running rates
            if (packetCount > 100)
            {
                // This runs on the call that raises packetCount to 101, before that packet is
                // checked, so its errors land in the next window.
                UInt64 totalErrors = 0;

                for (int error = 0; error < (int)ErrorType.ErrorTypeCount; error++)
                {
                    totalErrors += errorCount[error];

                    // As for the total below, -1 marks "unset": a rate of 4 followed by windows of
                    // 0 and 6 gives 2 and then 4.
                    if (errorRate[error] == -1)
                    {
                        errorRate[error] = errorCount[error];
                    }
                    else
                    {
                        errorRate[error] += errorCount[error];
                        errorRate[error] /= 2;
                    }
                    errorCount[error] = 0;
                }
                // Here -1 marks "unset", so zero windows average normally: 10 followed by 0 gives
                // 5.
                if (averageErrorRate == -1)
                {
                    averageErrorRate = totalErrors;
                }
                else
                {
                    averageErrorRate += totalErrors;
                    averageErrorRate /= 2;
                }

                packetCount = 0;
            }

            // Packet parse error checks        
            // The response must be a full 64-byte report
            if (returnData == null || returnData.Length != 0x40) return LogError(ErrorType.NullData);
            // The response must carry the index of the request
            if (expectedIndex != returnData[0]) return LogError(ErrorType.MismatchedIndex);

            // A non-zero byte precedes each command's result; a zero byte ends the packet
            while (position < returnData.Length && returnData[position++] != 0)
            {
                // More results than commands sent
                if (commandIndex == commands.Length) return LogError(ErrorType.PacketTooLong);

                // Next byte in packet, returned
                Return parsedReturn = new Return();
                
                // Each result is a non-zero index byte (consumed by the loop condition), then this
                // status byte, then any read data. Only the first index is compared with
                // expectedIndex.
                int status = returnData[position++];
                // Bits 4–6 hold the status, bit 0 the read flag and bits 1–3 the size, mirroring
                // the request header.
                parsedReturn.Status = (status >> 4) & 7;
                if (parsedReturn.Status != 0)
                    return LogError(ErrorType.StatusError);

                if ((status & 1) == 1)
                {
                    if (commands[commandIndex].Type != CommandType.SmbRead) return LogError(ErrorType.ReadWriteMismatch);
                    if ((status & (int)CommandSize.SmbRegisters) != (int)commands[commandIndex].Size) return LogError(ErrorType.DataSizeMismatch);

                    // SmbQuick and SmbRegisters have no case, so their reads keep Data null and
                    // consume no bytes.
                    switch ((CommandSize)(status & (int)CommandSize.SmbRegisters))
                    {
                        case (CommandSize.SmbByte):
                        case (CommandSize.SmbCmdByte):
                            parsedReturn.Data = new byte[1];
                            parsedReturn.Data[0] = returnData[position++];
                            break;
                        case (CommandSize.SmbCmdWord):
                        case (CommandSize.SmbCmdProto):
                            parsedReturn.Data = new byte[2];
                            parsedReturn.Data[0] = returnData[position++];
                            parsedReturn.Data[1] = returnData[position++];
                            break;
                        case (CommandSize.SmbCmdBlock):
                            byte length = returnData[position++];
                            // A length over 32 fails the whole packet.
                            if (length > 0x20) return LogError(ErrorType.DataSizeMismatch);
                            parsedReturn.Data = new byte[length];
                            Buffer.BlockCopy(returnData, position, parsedReturn.Data, 0, length);
                            position += length;
                            break;
                    }
                }

                // Write commands return a fixed acknowledge pattern
                else
                {
                    if (commands[commandIndex].Type == CommandType.SmbRead)  return LogError(ErrorType.ReadWriteMismatch);
                    // A write consumes no response bytes. These two bytes are filled in here
                    // rather than read.
                    parsedReturn.Data = new byte[2];
                    parsedReturn.Data[0] = 0xAC;
                    parsedReturn.Data[1] = 0xE1;
                }

                // Appends a Return object to the return list
                result.Add(parsedReturn);
                // Increments command counter by 1
                commandIndex++;
            } 
            return result;
        }

        // Converts a list of commands into a working packet of read / write bytes for transmission
        private byte MakePacket(byte[] packet, params Command[] commands)
        {
            int readLength = 0;
            int position = 0;
            // This is the first command's index, which byte 0 of the response must match.
            byte index = (byte)this.index;

            // In the new protocol the first byte holds the packet length
            if (NewProtocol) position += 1;

            // Iterate through commands, checking the expected response length.
            for (int i = 0; i < commands.Length; i++)
            {
                Command command = commands[i];
                byte[] commandBytes = new byte[256];
                int commandLength = 0;
                // Sums the expected response sizes and compares them with the outgoing packet
                // length, since the response has the same size.
                readLength += GetReadLength(command);

                // Exception: expected response overruns packet length
                if (readLength > packet.Length)
                    throw new Exception("Read packet expected to be too long; truncated at command " + command.ToString());

                // Command index, wrapping from 254 back to 20
                commandBytes[commandLength++] = (byte)(this.index);
                // The index advances before the size check below, so a command that throws still
                // uses up an index.
                if (this.index < 254) this.index++;
                else this.index = 20;

                // For example, a SmbCmdWord read on channel 2 gives (2 << 4) | 0x8 | 1 = 0x29.
                commandBytes[commandLength++] = (byte)((command.Channel << 4) | (int)command.Size | (command.Type == CommandType.SmbRead ? 1 : 0));
                // SmbQuick and SmbByte carry no register byte.
                if (command.Size >= CommandSize.SmbCmdByte)
                    commandBytes[commandLength++] = command.Register;

                // Also sent for block reads, taken from blockLength.
                if (command.Size == CommandSize.SmbCmdBlock)
                    commandBytes[commandLength++] = (byte)command.Length;

                // Append the write data, then add the command to the packet.
                if (command.Type == CommandType.SmbWrite)
                {
                    Buffer.BlockCopy(command.Data, 0, commandBytes, commandLength, command.Length);
                    commandLength += command.Length;
                }
                // Using >= keeps at least the last byte of the zero-filled packet unused, so a
                // 64-byte report holds at most 63 bytes of commands.
                if ((position + commandLength) >= packet.Length)
                    throw new Exception("Write packet too long; truncated at command " + command.ToString());

                Buffer.BlockCopy(commandBytes, 0, packet, position, commandLength);
                position += commandLength;
            }
            // In the new protocol the first byte holds the length of the rest of the packet
            if (NewProtocol) packet[0] = (byte)(position - 1);

            // In the new protocol packet[0] counts only command bytes: commands of 3 and 4 bytes
            // end at position 8 and give packet[0] = 7.
            return (index);
        }


        /* Sends the packet to the device and returns the response, or null on failure
         */
        [HandleProcessCorruptedStateExceptions]
        private byte[] RawReadWrite(byte[] outReport)
        {
            // A closed device gives null without logging anything.
            if (!hid.IsConnected)
                return null;

            // HandleProcessCorruptedStateExceptions lets this catch receive access violations from
            // the native call, which .NET 4 otherwise does not deliver to managed catch blocks.
            try
            {
                UInt32 error = 0;
                // The library error code is dropped, so callers see only null.
                return hid.SendReceive(outReport, ref error);
            }
            catch (Exception)
            {
                ConsoleTrace.TraceInformation("Read write failed");
            }
            return null;
        }
        /* Sends a raw report and returns the raw response.
         */
        public byte[] ReadWrite(byte[] outReport)
        {
            return RawReadWrite(outReport);
        }
        // Runs the list of commands as one packet.
        public List<Return> ReadWrite(List<Command> commands)
        {
            return ReadWrite(commands.ToArray());
        }
        /* Builds a packet from the commands, sends it and parses the response.
         */
        public List<Return> ReadWrite(params Command[] commands)
        {
            List<Return> result = null;
            byte[] outReport = new byte[ReportLength];
            byte[] inReport = null;
            // MakePacket throws when the commands do not fit, before anything is sent.
            byte index = MakePacket(outReport, commands);
            /* Receive response to the packet
             */
            inReport = RawReadWrite(outReport);
            /* Convert the response into a list of returns (one for each command)
             */
            if (inReport != null)
            {
                result = ParsePacket(commands, index, inReport);
            }
            // Null means no response or a rejected packet. Otherwise there is one Return per
            // parsed result, in command order.
            return result;
        }
    }
}
