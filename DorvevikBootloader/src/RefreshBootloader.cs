/*
 * Flashes firmware over HID with a text command protocol. UpdateBridge sends "load", and when the
 * device answers "Ready", sendCommand streams the S19 file's S3 and S7 records one packet at a
 * time, each acknowledged with "Next...". A reply containing "loaded" leads to "upload", and its
 * "Done" reply marks success. Progress goes out through OnStatusAlertEvent.
 */
using System;
using System.IO;
using System.Text;
using HidLibrary;

namespace Dorvevik.Bootloader
{
  internal class RefreshBootloader
  {
    private SimpleIO USB;
    private HidDevice device;

    #region Constructor

    public RefreshBootloader(SimpleIO usb)
    {
      USB = usb;
      // All reads and writes go to the HID device held by the SimpleIO passed in.
      device = usb.Bridge;
    }

    #endregion

    #region Event

    public event Utils.StatusAlertEvent OnStatusAlertEvent;

    #endregion Event

    #region Utils

    private void UpdateStatus(string text)
    {
      // Call events
      var handler = OnStatusAlertEvent;
      // With no subscribers the status text is dropped.
      if (handler != null)
      {
        handler(this, new Utils.StatusEventArgs(text));
      }
    }

    #endregion

    #region Commands

    internal void UpdateBridge(string FileName)
    {

      if (sendCommand("load", FileName).Contains("loaded"))
      {
        if (sendCommand("upload").Contains("Done")) { UpdateStatus("Bootloader Done!"); }
        else { UpdateStatus("ERROR Flashing Firmware File!"); }
      }
      else
      {
        UpdateStatus("ERROR Loading Firmware File!");
      }

    }

    #endregion

    #region Protocol

    /// <summary>
    /// Only "load" uses fileName, and the file is read here, not sent by name. A command too long
    /// for one packet comes back unchanged, while a failed read or an empty reply becomes "Done".
    /// </summary>
    internal string sendCommand(string command, string fileName = "")
    {
      string ret_msg = command;
      HidDeviceData data;
      byte[] com_packet;

      var is_load = command.StartsWith("load");
      // -------------- Send command -------------------
      com_packet = do_cmd_packet(command);
      if (com_packet != null)
      {
        // -------------- Read response -------------------
        device.Write(com_packet, 500);
        data = device.Read(500);
        if (data.Status == HidDeviceData.ReadStatus.Success)
        {
          if (data.Data != null)
            ret_msg = get_cmd_response(data.Data);

          // A "Bad data" reply to load gets one resend. If that second read fails, the result is
          // "Done".
          if (is_load && ret_msg.StartsWith("Bad data"))
          {
            device.Write(com_packet, 500);

            data = device.Read(500);
            if (data.Status == HidDeviceData.ReadStatus.Success)
            {
              if (data.Data != null)
                ret_msg = get_cmd_response(data.Data);
            }
            else
              return "Done";
          }
          if ((is_load) && ret_msg.StartsWith("Ready"))
          {
            ret_msg = handle_s19_load(fileName);
          }
        }
        else { ret_msg = "Done"; }

        if (ret_msg == "") ret_msg = "Done";

      }

      return ret_msg;
    }

    private string get_cmd_response(byte[] data)
    {
      var i = 1;
      // Byte 0 is skipped, and the reply ends at the first zero byte: bytes 'D','o','n','e',0 at
      // indices 1 to 5 stop at i = 5 and give "Done".
      while ((i < 64) && (data[i] != 0)) { i++; }

      return Encoding.ASCII.GetString(data, 1, i - 1);
    }

    public byte[] do_cmd_packet(String text)
    {
      byte[] packet;

      text += "\r\n";
      // Text starts at index 2, so at most 61 bytes, CRLF included, fit. For example, "upload"
      // plus CRLF is 8 bytes at indices 2 to 9, and the zeros after it end the text.
      if (text.Length < 62)
      {
        packet = new byte[65];
        byte[] textBytes = Encoding.ASCII.GetBytes(text);

        packet[0] = 0x00;
        packet[1] = 0x00;
        Buffer.BlockCopy(textBytes, 0, packet, 2, textBytes.Length);
        return packet;
      }
      return null;
    }

    public string handle_s19_load(String file_name)
    {
      if (File.Exists(file_name))
      {

        var lines = File.ReadAllLines(file_name);
        foreach (var line in lines)
        {
          // Records other than S3 and S7 are skipped. Any reply other than "Next..." stops the
          // load and is returned.
          if (line.StartsWith("S3") || line.StartsWith("S7"))
          {

            var packet = do_cmd_packet(line);
            device.Write(packet);
            var response = device.Read().Data;
            var ret_msg = get_cmd_response(response);
            if (!ret_msg.StartsWith("Next...")) return ret_msg;
          }
        }
        // A second pass resends records from the start until the first line beginning with this
        // prefix.
        foreach (var line in lines)
        {
          if (line.StartsWith("S31500002400")) break;

          if (line.StartsWith("S3") || line.StartsWith("S7"))
          {

            var packet = do_cmd_packet(line);
            device.Write(packet);
            var response = device.Read().Data;
            var ret_msg = get_cmd_response(response);
            if (!ret_msg.StartsWith("Next...")) return ret_msg;
          }
        }
      }
      else return ("File not found?");

      return ("Done");
    }
    #endregion
  }
}
