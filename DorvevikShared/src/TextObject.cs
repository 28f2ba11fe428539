/*
 * Holds one typed value behind DynamicObject, so a dynamic cast of a ParameterList entry goes
 * through TryConvert and To. The Tags table ties each supported type to a number. Both the
 * binary-formatter hooks and Serializer use that number, write the value as invariant text and
 * rebuild it through FromTag and Parse. Equals, GetHashCode and == agree: numbers compare by their
 * double value, arrays element by element, and a null reference matches an empty entry.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace Dorvevik.Shared
{
    /// <summary>
    /// One value of a model (a number, flag, text, Guid or array) that keeps its own type. Compares by value,
    /// numbers across numeric kinds; converts to the type a caller casts to, enums through their number.
    /// </summary>
    [Serializable]
    public sealed class TextObject : DynamicObject, ISerializable
    {
        /// <summary>The node ID of a power-supply node.</summary>
        public static readonly TextObject PowerSupplyUnit = new TextObject((byte)0x01);

        /// <summary>
        /// The index in this table is the tag written out, so the entries must keep their
        /// positions. Index 0 is an empty value, 10 and 11 are the array types, and a type missing
        /// from the table is written as text (tag 8).
        /// </summary>
        static readonly Type[] Tags =
        {
            null, typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(uint), typeof(float), typeof(double),
            typeof(string), typeof(Guid), typeof(double[]), typeof(string[]), typeof(long)
        };

        readonly object value;

        TextObject(object value)
        {
            // An array is copied, so that later edits of the caller's array are changes to publish.
            this.value = value is Array ? ((Array)value).Clone() : value;
        }

        TextObject(SerializationInfo info, StreamingContext context)
        {
            // Arrays keep their count under "n" and their elements under "v0", "v1" and so on; any
            // other value is one string under "v".
            int tag = info.GetInt32("t");
            var items = new string[tag == 10 || tag == 11 ? info.GetInt32("n") : 1];
            for (int i = 0; i < items.Length; i++)
                items[i] = info.GetString(tag == 10 || tag == 11 ? "v" + i : "v");
            // Parses through FromTag and keeps only the value, because a constructor cannot return
            // the instance FromTag builds.
            value = FromTag(tag, items).value;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            int tag = Tag;
            info.AddValue("t", tag);
            if (tag == 10 || tag == 11)
            {
                var items = Items;
                info.AddValue("n", items.Length);
                for (int i = 0; i < items.Length; i++)
                    info.AddValue("v" + i, items[i]);
            }
            else
                info.AddValue("v", ToString());
        }

        /// <summary>The raw value; null for an empty entry.</summary>
        public object Raw { get { return value; } }

        /// <summary>The index of the value's type in the serialised form.</summary>
        internal int Tag
        {
            get
            {
                if (value == null)
                    return 0;
                // Matches the exact runtime type, so e.g. a decimal is not found and falls back to
                // tag 8, to be read back as a string.
                int tag = Array.IndexOf(Tags, value.GetType());
                return tag < 0 ? 8 : tag;
            }
        }

        /// <summary>Array elements (or the single value) as invariant text.</summary>
        internal string[] Items
        {
            get
            {
                var array = value as Array;
                if (array == null)
                    return new[] { ToString() };
                if (array is string[])
                    return (string[])array;
                // Doubles use the round-trip format "R" so that double.Parse in FromTag can
                // rebuild them; other elements use plain invariant text.
                return array.Cast<object>().Select(o => o is double ? ((double)o).ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        internal static TextObject FromTag(int tag, string[] items)
        {
            if (tag == 10)
                return new TextObject(items.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray());
            if (tag == 11)
                return new TextObject(items);
            return new TextObject(Parse(tag, items[0]));
        }

        static object Parse(int tag, string text)
        {
            switch (tag)
            {
                case 0: return null;
                case 8: return text;
                case 9: return Guid.Parse(text);
                // Tags 1 to 7 and 12 are converted with the invariant culture; e.g. tag 4 with
                // "42" gives the int 42.
                default: return Convert.ChangeType(text, Tags[tag], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Wraps a raw value, keeping its type; a TextObject is taken as it is.</summary>
        public static TextObject From(object value)
        {
            // Enums are stored as their int number, so they are written as tag 4 and can be read
            // back into an enum through To.
            return value as TextObject ?? new TextObject(value is Enum ? Convert.ToInt32(value) : value);
        }

        public static implicit operator TextObject(int value) { return new TextObject(value); }
        public static implicit operator TextObject(double value) { return new TextObject(value); }
        public static implicit operator TextObject(bool value) { return new TextObject(value); }
        public static implicit operator TextObject(string value) { return new TextObject(value); }
        public static implicit operator TextObject(Guid value) { return new TextObject(value); }
        public static implicit operator TextObject(double[] value) { return new TextObject(value); }
        public static implicit operator TextObject(string[] value) { return new TextObject(value); }

        public static explicit operator double(TextObject o) { return (double)o.To(typeof(double)); }
        public static explicit operator int(TextObject o) { return (int)o.To(typeof(int)); }
        /// <summary>
        /// Unlike the double and int casts, these two let a null TextObject through as null.
        /// </summary>
        public static explicit operator string(TextObject o) { return o == null ? null : (string)o.To(typeof(string)); }
        public static explicit operator double[](TextObject o) { return o == null ? null : (double[])o.To(typeof(double[])); }

        /// <summary>
        /// Strings and flags are left out, so "1" or true never equal the number 1.
        /// </summary>
        bool IsNumber { get { return value is IConvertible && !(value is string) && !(value is bool); } }

        /// <summary>The value converted to the given type, as a cast in the caller's code asks.</summary>
        object To(Type type)
        {
            // Casting to object or to TextObject returns the wrapper itself, not its value.
            if (type == typeof(object) || type.IsInstanceOfType(this))
                return this;
            if (value == null)
            {
                // An empty entry reads as null for reference and nullable types; only a plain
                // value type cannot take it.
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null)
                    return null;
                throw new InvalidCastException("The entry is empty, it can't be read as " + type.Name);
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return ToString();
            // Enums go through long first, so a stored int 2 and the text "2" both become the enum
            // member with the value 2.
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(To(typeof(long)), CultureInfo.InvariantCulture));
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());
            // A fractional number read as an integer type is truncated toward zero rather than
            // rounded by Convert; e.g. 2.7 gives 2 and -2.7 gives -2.
            if ((value is double || value is float) && type != typeof(double) && type != typeof(float) && type != typeof(decimal))
                return Convert.ChangeType(Math.Truncate(Convert.ToDouble(value)), type, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = To(binder.Type);
            // Always reports success; a failed conversion surfaces as the exception that To
            // throws.
            return true;
        }

        public override bool Equals(object obj)
        {
            // A raw value passed in is wrapped first, so Equals(5) works against a TextObject that
            // holds 5.0.
            var other = obj as TextObject ?? (obj == null ? null : From(obj));
            if (other == null)
                return value == null;
            if (value == null || other.value == null)
                return value == other.value;
            // Numbers compare across kinds: an int 1 equals a double 1.0, and a byte 3 equals a
            // long 3.
            if (IsNumber && other.IsNumber)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture) == Convert.ToDouble(other.value, CultureInfo.InvariantCulture);
            var array = value as Array;
            var otherArray = other.value as Array;
            if (array != null && otherArray != null)
                return array.GetType() == otherArray.GetType() && array.Cast<object>().SequenceEqual(otherArray.Cast<object>());
            return value.GetType() == other.value.GetType() && value.Equals(other.value);
        }

        public override int GetHashCode()
        {
            if (value == null)
                return 0;
            // Hashing numbers by their double value gives equal numbers of different kinds the
            // same hash, as Equals needs; arrays hash by their length only.
            if (IsNumber)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).GetHashCode();
            var array = value as Array;
            return array != null ? array.Length : value.GetHashCode();
        }

        public static bool operator ==(TextObject a, TextObject b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) || b.value == null : a.Equals(b);
        }

        public static bool operator !=(TextObject a, TextObject b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            if (value == null)
                return "";
            // Arrays join their Items with "|"; e.g. a double[] holding 1.5 and 2 gives "1.5|2".
            if (value is Array)
                return string.Join("|", Items);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
