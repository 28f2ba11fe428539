using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Dorvevik.Bootloader
{
    /// <summary>
    /// Updates one node behind the bridge on Channel, using the bridge's register read and write
    /// packets.
    /// </summary>
    class IIC_Bootloader
    {
        private SimpleIO USB;
        public int Channel { get; set; }

        private byte[] Identity = new byte[0x18];
        private byte OldSpeed;

        public IIC_Bootloader(SimpleIO USB, int channel)
        {
            this.USB = USB;
            Channel = channel;
        }

        public event Utils.StatusAlertEvent OnStatusAlertEvent;

        private void UpdateStatus(string text)
        {
            OnStatusAlertEvent(this, new Utils.StatusEventArgs(text));
        }

        #region Node Resetting and Detection

        /// <summary>
        /// Used to initialize access to a node in preparation for a write
        /// </summary>
        /// <returns></returns>
        private bool ResetNode(bool saveSpeed = true)
        {
            DateTime start = DateTime.Now;
            bool isWaitReported = false;

            while (true)
            {
                // Gives up after 30 seconds without the bootloader signature and asks the user to
                // power-cycle the node.
                if ((DateTime.Now - start).TotalSeconds > 30)
                {
                    UpdateStatus("Remote device unreachable");
                    MessageBox.Show("Failed to connect to remote node.\r\n\r\nTry disconnecting and reconnecting\r\nthe power to the node before retrying.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                Identity = USB.Read(Channel, 0x49, 0x18);

                // A node in bootloader mode answers register 0x49 with this four-byte signature at
                // the start of its 0x18-byte identity block.
                if (Identity != null && Identity[0] == 0x82 && Identity[1] == 0x01 && Identity[2] == 0x27 && Identity[3] == 0x00)
                    break;

                if (!isWaitReported)
                {
                    // Reported only once per call, not on every retry.
                    UpdateStatus("Waiting for node to be connected...");
                    isWaitReported = true;
                }
                

                // allow some time for nodes to release
                Thread.Sleep(200);

                // reset NANO
                USB.Write(Channel, 0x03, new byte[] { 0xC3, 0x00 }, 2);

                Thread.Sleep(50);
                // Reset IIC node ping
                USB.Write(Channel, 0x02, new byte[] { 0xC3, 0x00 }, 2);
                Thread.Sleep(50);
            }


            // get device name
            string tmpName = "";
            // The name is a string from offset 0x10 of the identity block, ended by a zero byte or
            // by the end of the block.
            for (int i = 0x10; i < Identity.Length && Identity[i] != 0x00; i++)
            {
                tmpName += char.ConvertFromUtf32(Identity[i]);
            }

            UpdateStatus(tmpName + " Node is in bootloader mode");

            // enter bootloader mode
            byte[] speedReply = USB.Send(new byte[] { 0x0F });
            // Byte 2 of this reply is saved so that ResetNode_Exiting can send it back with 0x0E; the
            // second call of a round reads back the 0x0C set below, so it keeps the saved value.
            if (saveSpeed) OldSpeed = speedReply[2];

            // Replaces the saved value with 0x0C for the update; ResetNode_Exiting restores it.
            USB.Send(new byte[] { 0x0E, 0x0C });

            return true;
        }

        /// <summary>
        /// Used to exit bootloader mode and to restore the original bootloader settings
        /// </summary>
        /// <returns></returns>
        private bool ResetNode_Exiting()
        {
            DateTime start = DateTime.Now;

            // end bootloader mode

            byte[] reply;

            USB.Send(new byte[] { 0x0E, OldSpeed });

            // Polls until the node stops returning the bootloader signature; a null reply also
            // keeps polling. Fails after 5 seconds.
            do
            {
                USB.Read(Channel, 0x51, 0x00);

                Thread.Sleep(100);

                if ((DateTime.Now - start).TotalSeconds > 5)
                {
                    MessageBox.Show("Node failed to reset correctly.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                reply = USB.Read(Channel, 0x49, 0x18);
            }
            while (reply == null || (reply[0] == 0x82 && reply[1] == 1 && reply[2] == 0x27 && reply[3] == 0x0));

            return true;
        }
        #endregion Node Resetting and Detection

        #region integrity fix
        /// <summary>
        /// Writes the image 512 bytes at a time, skipping all-0xFF pages. Failed pages count toward
        /// one limit of 20, and failing to leave bootloader mode restarts the whole pass, up to 20
        /// times.
        /// </summary>
        internal void UpdateNode(string FileName, Utils.DeviceType deviceType, bool isOldVersion)
        {
            int passRetries = 0;
            int writeRetries = 0;

            int pageStart;
            bool isWritten = true;

            byte[] Bin = Utils.ReadS19File(FileName, 0xFF);

            // Caps the image at 63488 (0xF800) for nodes.
            if (Utils.EndAddress > 63488) Utils.EndAddress = 63488;

            do
            {
                if (++passRetries > Utils.ERR_THRESHOLD)
                {
                    MessageBox.Show("Unable to update node, too many retries.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }


                if (!ResetNode())
                {
                    return;
                }

                // Followed by a 3 s pause and a second ResetNode, so packets are only sent once
                // the signature is read again.
                USB.Write(Channel, 0x45, new byte[] { 0xF6, 0x00 }, 2);

                Thread.Sleep(3000);

                if (!ResetNode(false))
                {
                    return;
                }


                // Send packets (64 bytes at a time)

                for (int addr = Utils.StartAddress; addr < Utils.EndAddress; )
                {
                    // Example: start 0x1000, end 0x2001, addr 0x1800 gives 100·0x800/0x1000 = 50%.
                    UpdateStatus("Bootloader " + Math.Ceiling((100.0 * (addr - Utils.StartAddress) / (Utils.EndAddress - Utils.StartAddress - 1))) + "% done");
                    pageStart = addr;
                    isWritten = true;

                    USB.Write(Channel, 0x45, new byte[] { (byte)(addr >> 8), (byte)addr }, 2);
                    // skip blocks that hold no data
                    int noData = 0xFF;
                    // Only pages that are entirely 0xFF are skipped; the image is read with gaps
                    // filled with 0xFF, so pages the file leaves out are not written.
                    for (int k = 0; k < 0x200; k++)
                    {
                        noData &= Bin[addr + k];
                    }


                    if (noData == 0xFF)
                    {
                        addr += 0x200;
                        continue;
                    }

                    System.Threading.Thread.Sleep(32);

                    // Each page goes as eight 64-byte sub-blocks, each sent in three writes of 24,
                    // 24 and 16 bytes.
                    for (int SubAddr = 0; SubAddr < 0x200; SubAddr += 64)
                    {

                        for (int i = 0; i < 64; i += 0x18)
                        {
                            int blocksize = Math.Min(0x18, 64 - i);
                            byte[] bytes = new byte[blocksize];
                            for (int j = 0; j < blocksize; j++)
                                bytes[j] = Bin[addr + i + j];

                            isWritten = USB.Write(Channel, 0x57, bytes, (byte)bytes.Length);

                            if (!isWritten)
                            {
                                break;
                            }
                        }

                        if (!isWritten)
                        {
                            addr += 64; // so the message below names this block, as after a failed 0x52 check
                            break;
                        }
                        
                        System.Threading.Thread.Sleep(16);


                        { 
                            // Register 0x52 returns the node's next address (big-endian) and a
                            // status byte. addr is advanced first, so it must equal that address,
                            // with status 0.
                            byte[] nodeReply = USB.Read(Channel, 0x52, 3);

                            addr += 64;

                            if (nodeReply == null)
                            {
                                isWritten = false;
                                break;
                            }

                            // Check if the result was valid
                            int nextAddr = (nodeReply[0] << 8) | nodeReply[1];
                            byte status = nodeReply[2];
                            
                            if (nextAddr != addr || status != 0)
                            {
                                isWritten = false;
                                break;
                            }
                        }
                    }

                    if (!isWritten)
                    {
                        UpdateStatus("Error Writing 0x" + (addr - 64).ToString("X4") + " to 0x" + (addr - 1).ToString("X4"));
                        System.Threading.Thread.Sleep(250);
                        if (++writeRetries > Utils.ERR_THRESHOLD)
                        {
                            MessageBox.Show("Unable to update node, too many retries.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // Rewinds to the page start so the whole page is rewritten.
                        addr = pageStart;
                    }
                }

                UpdateStatus("Resetting bootloader.");

            }
            while (!ResetNode_Exiting());

            UpdateStatus("Bootloader done.");
        }

        #endregion
    }
}
