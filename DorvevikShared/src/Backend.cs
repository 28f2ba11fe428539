using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dorvevik.Shared
{
    /// <summary>Name-based ids: the same namespace and name always give the same Guid (an RFC 4122 version 5 UUID).</summary>
    public static class RandomGuid
    {
        public static Guid NewGuid(Guid ns, string name)
        {
            return NewGuid(ns, Encoding.UTF8.GetBytes(name ?? ""));
        }

        public static Guid NewGuid(Guid ns, byte[] name)
        {
            byte[] space = ns.ToByteArray();
            SwapByteOrder(space);
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                sha1.TransformBlock(space, 0, 16, null, 0);
                sha1.TransformFinalBlock(name ?? new byte[0], 0, name == null ? 0 : name.Length);
                hash = sha1.Hash;
            }
            var id = new byte[16];
            Array.Copy(hash, id, 16);
            id[6] = (byte)((id[6] & 0x0F) | 0x50);
            id[8] = (byte)((id[8] & 0x3F) | 0x80);
            SwapByteOrder(id);
            return new Guid(id);
        }

        /// <summary>Guid's byte array holds its first three fields little-endian; the UUID form is big-endian.</summary>
        static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }
    }

    /// <summary>Sleeps about the given time, with some jitter so that threads drift apart.</summary>
    public static class RandomSleep
    {
        static readonly Random random = new Random();

        public static void About(int milliseconds)
        {
            int jitter;
            lock (random)
                jitter = random.Next(-milliseconds / 10, milliseconds / 10 + 1);
            Thread.Sleep(Math.Max(0, milliseconds + jitter));
        }
    }
}

namespace Dorvevik
{
    /// <summary>Writes the back end's trace lines to the console; never throws.</summary>
    public static class ConsoleTrace
    {
        static readonly object sync = new object();

        public static void TraceInformation(string message) { Write("INFO", message); }
        public static void TraceWarning(string message) { Write("WARN", message); }
        public static void TraceError(string message) { Write("ERROR", message); }

        static void Write(string level, string message)
        {
            try
            {
                lock (sync)
                    Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The back end's key/value store, kept in memory and saved by the host (Save) to a file under its application-data
    /// folder; values that can't be serialised stay in memory only.
    /// </summary>
    public static class Config
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static string path;

        /// <summary>The file the store is kept in; setting it loads what the file holds.</summary>
        public static string FilePath
        {
            get { return path; }
            set
            {
                path = value;
                if (!File.Exists(path))
                    return;
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        var saved = (Dictionary<string, object>)new BinaryFormatter().Deserialize(stream);
                        lock (values)
                            foreach (var pair in saved)
                                values[pair.Key] = pair.Value;
                    }
                }
                catch (Exception e)
                {
                    ConsoleTrace.TraceWarning("Config: " + path + " can't be read: " + e.Message);
                }
            }
        }

        public static T Get<T>(string key, T defaultValue)
        {
            object value;
            lock (values)
                return values.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
        }

        public static void Set(string key, object value)
        {
            lock (values)
                values[key] = value;
        }

        /// <summary>Live objects (the known fans hold their controls) stay out of the file.</summary>
        static bool Serializable(object value)
        {
            try
            {
                new BinaryFormatter().Serialize(Stream.Null, value);
                return value != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Save()
        {
            if (path == null)
                return;
            var saved = new Dictionary<string, object>();
            lock (values)
                foreach (var pair in values)
                    if (Serializable(pair.Value))
                        saved[pair.Key] = pair.Value;
            try
            {
                using (var stream = File.Create(path))
                    new BinaryFormatter().Serialize(stream, saved);
            }
            catch (Exception e)
            {
                ConsoleTrace.TraceWarning("Config: " + path + " can't be written: " + e.Message);
            }
        }
    }
}

namespace Dorvevik.SharedBackend
{
    /// <summary>PMBus LINEAR11 numbers: a little-endian word, bits 15-11 a signed exponent N, bits 10-0 a signed mantissa Y.</summary>
    public static class Linear
    {
        public static double ToFloat(byte[] data, int offset)
        {
            int word = data[offset] | (data[offset + 1] << 8);
            int exponent = (word >> 11) & 0x1F;
            int mantissa = word & 0x7FF;
            if (exponent > 15)
                exponent -= 32;
            if (mantissa > 1023)
                mantissa -= 2048;
            return mantissa * Math.Pow(2, exponent);
        }

        /// <summary>The value with the exponent -n: mantissa = value * 2^n.</summary>
        public static byte[] FromFloat(double value, int n)
        {
            int mantissa = (int)Math.Round(value * Math.Pow(2, n));
            int word = ((-n & 0x1F) << 11) | (mantissa & 0x7FF);
            return new[] { (byte)word, (byte)(word >> 8) };
        }
    }

    public static class ListExtensions
    {
        [ThreadStatic] static Random random;

        /// <summary>Puts the list in a random order, in place.</summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            if (random == null)
                random = new Random(Guid.NewGuid().GetHashCode());
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T item = list[i];
                list[i] = list[j];
                list[j] = item;
            }
        }
    }
}
