/*
 * Converts bytes to Ascii85 text and back, one 4-byte group at a time. Encode packs each group
 * into a 32-bit number and writes its base-85 digits. Decode builds up the same number from the
 * digits and unpacks it with WriteGroup. EnforceMarks works in both directions: Encode adds the
 * frame and Decode requires it.
 */
using System;
using System.IO;
using System.Text;

namespace Dorvevik.Backend
{
    /// <summary>
    /// Ascii85 (Base85): every 4 bytes, big-endian, become 5 characters from '!' to 'u'; an all-zero group becomes 'z';
    /// a last group of n bytes becomes n + 1 characters. With EnforceMarks the text is framed by "&lt;~" and "~&gt;".
    /// </summary>
    public class Ascii85
    {
        const string Prefix = "<~";
        const string Suffix = "~>";

        public bool EnforceMarks { get; set; }

        public string Encode(byte[] data)
        {
            // The capacity is only an estimate: 5 characters per 4 bytes, plus room for the marks.
            var text = new StringBuilder(data.Length * 5 / 4 + 8);
            if (EnforceMarks)
                text.Append(Prefix);
            var chars = new char[5];
            for (int i = 0; i < data.Length; i += 4)
            {
                int count = Math.Min(4, data.Length - i);
                uint group = 0;
                // A short last group is padded with zero bytes on the right; e.g. the single byte
                // 0x41 becomes the number 0x41000000.
                for (int j = 0; j < 4; j++)
                    group = (group << 8) | (j < count ? data[i + j] : (byte)0);
                if (group == 0 && count == 4)
                {
                    text.Append('z');
                    continue;
                }
                // Digits come out least significant first, so they are filled in from the end.
                // Only count + 1 of them are kept, because the dropped ones carry only padding.
                for (int j = 4; j >= 0; j--)
                {
                    chars[j] = (char)(group % 85 + '!');
                    group /= 85;
                }
                text.Append(chars, 0, count + 1);
            }
            if (EnforceMarks)
                text.Append(Suffix);
            return text.ToString();
        }

        public byte[] Decode(string text)
        {
            text = text.Trim();
            bool marked = text.StartsWith(Prefix) && text.EndsWith(Suffix);
            if (EnforceMarks && !marked)
                throw new FormatException("Ascii85 text must be framed by " + Prefix + " and " + Suffix);
            if (marked)
                text = text.Substring(Prefix.Length, text.Length - Prefix.Length - Suffix.Length);

            var data = new MemoryStream(text.Length * 4 / 5 + 4);
            uint group = 0;
            int count = 0;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                    continue;
                // 'z' stands for four zero bytes only between groups; inside a group it fails the
                // range check below, since 'z' lies above 'u'.
                if (c == 'z' && count == 0)
                {
                    data.Write(new byte[4], 0, 4);
                    continue;
                }
                if (c < '!' || c > 'u')
                    throw new FormatException("Invalid Ascii85 character '" + c + "'");
                group = group * 85 + (uint)(c - '!');
                if (++count == 5)
                {
                    WriteGroup(data, group, 4);
                    group = 0;
                    count = 0;
                }
            }
            if (count == 1)
                throw new FormatException("Ascii85 text ends with a single character");
            if (count > 1)
            {
                // A partial group is padded with 'u' (84), the highest digit, so that cutting the
                // result back to count - 1 bytes gives the encoded bytes; e.g. 2 digits give 1
                // byte.
                for (int j = count; j < 5; j++)
                    group = group * 85 + 84;
                WriteGroup(data, group, count - 1);
            }
            return data.ToArray();
        }

        static void WriteGroup(Stream data, uint group, int bytes)
        {
            // Takes the top byte first, matching the big-endian packing in Encode.
            for (int j = 0; j < bytes; j++)
                data.WriteByte((byte)(group >> (24 - 8 * j)));
        }
    }
}
