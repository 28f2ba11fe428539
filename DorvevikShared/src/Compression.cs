/*
 * Converts a string to printable text and back. Compress deflates the string's UTF-8 bytes and
 * encodes them with Ascii85 with EnforceMarks off. Decompress runs the same steps in reverse with
 * the same setting, so text from Compress is the input Decompress expects.
 */
using Dorvevik.Backend;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using System.IO;

namespace Dorvevik.SharedBackend
{
    ///<summary>
    ///Provides RFC 1951-compliant deflate compression for strings.
    ///</summary>
    public static class Compression
    {
        ///<summary>
        ///Compresses the string using deflate compression then encodes the string
        ///using Ascii85 (Base85) encoding.
        ///</summary>
        public static string Compress(string info)
        {
            byte[] msgContent = UTF8Encoding.UTF8.GetBytes(info);
            MemoryStream appDataStream = new MemoryStream();
            DeflateStream appDataComp = new DeflateStream(appDataStream, CompressionMode.Compress, true);
            appDataComp.Write(msgContent, 0, msgContent.Length);
            // Closing the deflate stream writes its final block into the memory stream. The third
            // constructor argument keeps the memory stream open, so its bytes can still be read
            // afterwards.
            appDataComp.Close();

            appDataStream.Position = 0;
            // ToArray copies every written byte whatever the current position.
            byte[] appData = appDataStream.ToArray();
            appDataStream.Close();
            Ascii85 encoder = new Ascii85 { EnforceMarks = false };
            string encodedString = encoder.Encode(appData);

            return encodedString;
        }

        ///<summary>
        ///Decodes Ascii85 string, then decompresses it using traditional DEFLATE.
        ///</summary>
        public static string Decompress(string info)
        {
            Ascii85 encoder = new Ascii85 { EnforceMarks = false };
            // EnforceMarks is set as in Compress so the encoded text is read the same way it was
            // written.
            byte[] commandData = encoder.Decode(info);

            MemoryStream compressedStream = new MemoryStream(commandData);
            DeflateStream zipStream = new DeflateStream(compressedStream, CompressionMode.Decompress);
            List<byte> msgBytes = new List<byte>();

            int data;
            while (true)
            {
                // Bytes are collected one at a time until ReadByte returns -1 at the end of the
                // inflated data.
                data = zipStream.ReadByte();
                if (data == -1) 
                    break;
                else
                    msgBytes.Add((byte)data);
            }
            byte[] msg = msgBytes.ToArray();

            return UTF8Encoding.UTF8.GetString(msg);
        }
    }
}
