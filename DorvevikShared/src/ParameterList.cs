/*
 * Wraps every stored value in a TextObject on the way in, through Add and the indexer setter. It
 * hands entries back as dynamic, so callers can cast them straight to the type they need.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dorvevik.Shared
{
    /// <summary>A model's named values. Entries are read as dynamic; a missing key reads as null.</summary>
    [Serializable]
    public class ParameterList : Dictionary<string, TextObject>
    {
        public ParameterList()
        {
        }

        public ParameterList(IDictionary<string, TextObject> other) : base(other)
        {
        }

        /// <summary>
        /// The serialization constructor that Dictionary requires of a serializable subclass.
        /// </summary>
        protected ParameterList(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public void Add(string key, object value)
        {
            base.Add(key, TextObject.From(value));
        }

        public new dynamic this[string key]
        {
            get
            {
                TextObject value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = TextObject.From((object)value); }
        }
    }
}
