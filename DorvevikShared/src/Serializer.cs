/*
 * Writes a Model field by field with a BinaryWriter and reads it back in the same order. The
 * reader must mirror the writer exactly, so a field added on one side must be added on the other
 * at the same position. Strings are length-prefixed UTF-8, with -1 for null. TextObject values are
 * written through their Tag and Items and rebuilt by TextObject.FromTag.
 */
using System;
using System.IO;
using System.Text;
using Dorvevik.Shared;

namespace ElmetecLink.NetSerializer
{
    /// <summary>
    /// Encodes the models that cross the loopback channel between the hardware monitor and the UI. The format is
    /// fixed, so Initialize only records the types both sides agree on.
    /// </summary>
    public static class Serializer
    {
        public static Type[] Types { get; private set; }

        public static void Initialize(Type[] types)
        {
            Types = types;
        }

        internal static byte[] Serialize(Model model)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Guid.ToByteArray gives 16 bytes, which Deserialize reads back with
                // ReadBytes(16).
                writer.Write(model.Udid.ToByteArray());
                writer.Write(model.Parent.ToByteArray());
                WriteString(writer, model.Name);
                writer.Write((int)model.Type);
                writer.Write((int)model.Error);
                writer.Write(model.UpToDate);
                WriteValue(writer, model.Value);
                // -1 marks a null parameter list, so a null list and an empty one come back as
                // different.
                writer.Write(model.Parameter == null ? -1 : model.Parameter.Count);
                if (model.Parameter != null)
                    foreach (var pair in model.Parameter)
                    {
                        WriteString(writer, pair.Key);
                        WriteValue(writer, pair.Value);
                    }
            }
            // MemoryStream.ToArray still works after the writer has closed the stream.
            return stream.ToArray();
        }

        internal static Model Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                var model = new Model
                {
                    Udid = new Guid(reader.ReadBytes(16)),
                    Parent = new Guid(reader.ReadBytes(16)),
                    Name = ReadString(reader),
                    Type = (ModelType)reader.ReadInt32(),
                    Error = (ErrorCode)reader.ReadInt32(),
                    UpToDate = reader.ReadBoolean(),
                    Value = ReadValue(reader)
                };
                int count = reader.ReadInt32();
                if (count >= 0)
                {
                    model.Parameter = new ParameterList();
                    for (int i = 0; i < count; i++)
                        model.Parameter[ReadString(reader)] = ReadValue(reader);
                }
                return model;
            }
        }

        static void WriteString(BinaryWriter writer, string text)
        {
            // Null is written as length -1, which keeps it apart from the empty string's 0.
            if (text == null)
            {
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        /// <summary>A tag byte, then the value as invariant text: arrays as a count and their elements.</summary>
        static void WriteValue(BinaryWriter writer, TextObject value)
        {
            // Tag -1 is a null reference and tag 0 an entry holding null; neither writes any
            // items.
            int tag = ReferenceEquals(value, null) ? -1 : value.Tag;
            writer.Write((sbyte)tag);
            if (tag <= 0)
                return;
            string[] items = value.Items;
            // Only the array tags (10 for double[], 11 for string[]) carry an element count; every
            // other tag has exactly one item.
            if (tag == 10 || tag == 11)
                writer.Write(items.Length);
            foreach (string item in items)
                WriteString(writer, item);
        }

        static TextObject ReadValue(BinaryReader reader)
        {
            int tag = reader.ReadSByte();
            if (tag < 0)
                return null;
            // Mirrors WriteValue: tag 0 makes a single null item without reading anything, so
            // FromTag gets an empty value back.
            var items = new string[tag == 10 || tag == 11 ? reader.ReadInt32() : 1];
            for (int i = 0; i < items.Length; i++)
                items[i] = tag == 0 ? null : ReadString(reader);
            return TextObject.FromTag(tag, items);
        }
    }
}
