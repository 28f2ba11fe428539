/*
 * Writes a firmware image to the bridge device through SimpleIO.SendWithCRC, one 512-byte page at
 * a time, from StartAddress up to an EndAddress capped at 62464. Each page goes out as 21 chunks
 * of 24 bytes and a final chunk of 8, and every reply must echo the chunk's data starting at
 * offset 5. A page that fails is resent from its start with no retry limit, and after the last
 * page the 0x52 command is sent.
 */
namespace Dorvevik.Bootloader
{
    class USB_Bootloader
    {
        private SimpleIO USB;

        public USB_Bootloader(SimpleIO USB)
        {
            this.USB = USB;
        }


        //// Status events
        public event Utils.StatusAlertEvent OnStatusAlertEvent;

        private void UpdateStatus(string text)
        {
            OnStatusAlertEvent(this, new Utils.StatusEventArgs(text));
        }

        //// Commands

        internal void UpdateBridge(string FileName)
        {
            byte[] Bin = Utils.ReadS19File(FileName);

            if (Utils.EndAddress > 62464) Utils.EndAddress = 62464;

            // Packet layout: command, address low byte, address high byte, data length, then up to
            // 24 data bytes.
            byte[] packet = new byte[28];

            bool isWritten = true;
            byte[] reply;
            byte length = 24;
            byte dataOffset = 5;

            for (int addr = Utils.StartAddress; addr < Utils.EndAddress; )
            {
                isWritten = true;

                UpdateStatus("Writing 0x" + addr.ToString("X4") + " to 0x" + (addr + 511).ToString("X4"));

                packet[0] = 0x45;
                // The first chunk of a page is sent with 0x45 and the rest with 0x50; chunks start
                // at offsets 0, 24, ... 480, which covers 504 bytes.
                for (int s = 0; s < (512 - 8); s += 24)
                {
                    packet[1] = (byte)(addr + s);
                    packet[2] = (byte)((addr + s) >> 8);
                    packet[3] = length;

                    for (int i = 0; i < length; i++)
                    {
                        packet[4 + i] = Bin[addr + s + i];
                    }

                    reply = USB.SendWithCRC(packet);

                    if (reply == null)
                    {
                        isWritten = false;
                        break;
                    }

                    for (int i = 0; i < length; i++)
					{
						isWritten &= (Bin[addr + s + i] == reply[dataOffset + i]);
					}

                    if (!isWritten) 
                        break;

                    packet[0] = 0x50;
                }

                // The last 8 bytes start at page offset 504, e.g. 0x11F8 for the page at 0x1000.
                // packet[0] is still 0x50, and bytes 12 to 27 keep the previous chunk's data.
                if (isWritten)
                {
                    // write final chunk

                    packet[1] = (byte)(addr + 512 - 8);
                    packet[2] = (byte)((addr + 512 - 8) >> 8);
                    packet[3] = 8;

                    for (int i = 0; i < 8; i++)
                    {
                        packet[4 + i] = Bin[addr + 512 - 8 + i];
                    }

                    reply = USB.SendWithCRC(packet);

                    if (reply == null)
                    {
                        isWritten = false;
                    }

                    for (int i = 0; reply != null && i < 8; i++)
                    {
                        isWritten &= (Bin[addr + 512 - 8 + i] == reply[dataOffset + i]);
                    }
                }

                if(!isWritten)
                {
                    System.Threading.Thread.Sleep(250);
                    UpdateStatus("Error Writing 0x" + addr.ToString("X4") + " to 0x" + (addr + 511).ToString("X4"));
                }

                // addr moves on only after the whole page has been verified.
                addr += (isWritten) ? 512 : 0;
                
            }

            UpdateStatus("Resetting bootloader...");
            USB.SendWithCRC(new byte[] { 0x52 });
        }
    }
}
