/*
 * Defines the record the back end publishes and the UI sends back: an identity (Udid), a place in
 * the tree (Parent, Type), a state, and a ParameterList of TextObject values. Copy and the copy
 * constructor move values between instances. Equality compares content, but the hash uses Udid
 * alone, so a model's hash stays the same while its values change.
 */
using System;
using System.Linq;

namespace Dorvevik.Shared
{
    /// <summary>Where a model stands in the tree the UI shows: Bridge, then Node, then Device.</summary>
    public enum ModelType
    {
        Bridge = 0,
        Node = 1,
        Device = 2,
        Data = 3,
        /// <summary>
        /// Root and Attached are aliases with the same numbers as Bridge and Device, so they
        /// compare equal to them and are serialised as the same value.
        /// </summary>
        Root = Bridge,
        Attached = Device
    }

    public enum ErrorCode
    {
        Success = 0,
        None = Success,
        SensorFailure = 1
    }

    /// <summary>One bridge, node or device as the back end publishes it and the UI sends it back.</summary>
    [Serializable]
    public class Model
    {
        public Guid Udid { get; set; }
        public Guid Parent { get; set; }
        public string Name { get; set; }
        public ModelType Type { get; set; }
        public ErrorCode Error { get; set; }
        public bool UpToDate { get; set; }
        public ParameterList Parameter { get; set; }
        public TextObject Value { get; set; }

        public Model()
        {
        }

        /// <summary>A copy with a parameter list of its own.</summary>
        public Model(Model other)
        {
            // The copy constructor also takes Udid and UpToDate, which Copy leaves untouched.
            Udid = other.Udid;
            UpToDate = other.UpToDate;
            Copy(other);
            // Copy has already filled a fresh list; this replaces it with one built from the
            // other's dictionary, while the TextObject entries themselves are shared.
            if (other.Parameter != null)
                Parameter = new ParameterList(other.Parameter);
        }

        /// <summary>Takes the other model's values and merges its parameters key by key; the Udid stays.</summary>
        public void Copy(Model other)
        {
            if (ReferenceEquals(this, other))
                return;
            Name = other.Name;
            Parent = other.Parent;
            Type = other.Type;
            Error = other.Error;
            // Value is shared by reference, not copied.
            Value = other.Value;
            if (other.Parameter == null)
                return;
            if (Parameter == null)
                Parameter = new ParameterList();
            // Keys held only by this model survive; keys present in both models take the other's
            // value.
            foreach (var pair in other.Parameter)
                Parameter[pair.Key] = pair.Value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Model;
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Value and the parameters compare through TextObject's ==, so an int 1 and a double
            // 1.0 count as equal.
            return Udid == other.Udid && Parent == other.Parent && Name == other.Name && Type == other.Type
                && Error == other.Error && Value == other.Value && SameParameters(Parameter, other.Parameter);
        }

        static bool SameParameters(ParameterList a, ParameterList b)
        {
            // Here null equals only null; an empty list does not equal a missing one.
            if (a == null || b == null)
                return a == b;
            if (a.Count != b.Count)
                return false;
            foreach (var pair in a)
            {
                TextObject value;
                if (!b.TryGetValue(pair.Key, out value) || !(pair.Value == value))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return Udid.GetHashCode();
        }

        public static bool operator ==(Model a, Model b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Model a, Model b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Name + " " + Type + " " + Value;
        }
    }
}
