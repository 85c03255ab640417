/*
 * A serializable message made of a name, a description and an ordered list of named fields, which
 * subclasses declare by overriding CreateFields. Serialization writes the name, the description,
 * the field count and then each field under "Field" plus its index; the serialization constructor
 * reads them back in that order. CreateFields is called from the base constructors, so an override
 * runs before the subclass's own constructor body and can rely only on Fields. Lookups by field
 * name ignore case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessage : ISerializable
    {
        private List<NetworkMessageField> fields;
        private string messageName;
        private string messageDesc;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("MessageName", messageName);
            info.AddValue("MessageDesc", messageDesc);
            // The count is written so the reader knows how many indexed keys follow; with three
            // fields the keys are Field0, Field1 and Field2.
            info.AddValue("FieldCount", fields.Count);
            int c = 0;
            foreach (NetworkMessageField f in fields)
            {
                info.AddValue("Field" + c.ToString(), f);
                c++;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessage(SerializationInfo info, StreamingContext context)
        {
            fields = new List<NetworkMessageField>();
            messageName = (string)info.GetValue("MessageName", typeof(string));
            messageDesc = (string)info.GetValue("MessageDesc", typeof(string));
            // Fields are restored in their original order. A missing key makes GetValue throw a
            // SerializationException.
            int n = (int)info.GetValue("FieldCount", typeof(int));
            for (int c = 0; c < n; c++)
            {
                fields.Add((NetworkMessageField)info.GetValue("Field" + c.ToString(), typeof(NetworkMessageField)));
            }
            // Default fields are created only when nothing was restored, so a message that was
            // serialized with fields keeps exactly those fields.
            if (fields.Count == 0)
                CreateFields();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void CreateFields()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessage()
        {
            fields = new List<NetworkMessageField>();
            messageName = string.Empty;
            messageDesc = string.Empty;
            // A new list is always empty, so CreateFields always runs in this constructor.
            if (fields.Count == 0)
                CreateFields();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessage(string _name, string _desc)
        {
            fields = new List<NetworkMessageField>();
            messageName = _name;
            messageDesc = _desc;
            if (fields.Count == 0)
                CreateFields();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            // For name "A", description "B" and fields x=1 and y=null, the result is
            // "A:B-<x>1</x>|<y>-</y>]".
            StringBuilder result = new StringBuilder();
            result.Append(messageName);
            result.Append(":");
            result.Append(messageDesc);
            result.Append("-");
            bool started = false;
            foreach (NetworkMessageField f in fields)
            {
                if (started)
                    result.Append("|");
                result.Append(f.ToString());
                started = true;
            }
            result.Append("]");
            return result.ToString();
        }


        public String MessageDesc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return messageDesc;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                messageDesc = value;
            }
        }

        public String MessageName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return messageName;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                messageName = value;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageField FieldByName(string _fieldName)
        {
            // Both sides are trimmed and upper-cased, so " objectid" matches "ObjectId". The first
            // match is returned, or null if there is none. A null argument, or a field whose Name
            // is null, raises NullReferenceException.
            _fieldName = _fieldName.Trim().ToUpper();
            return Fields.Find(delegate(NetworkMessageField x) { return x.Name.Trim().ToUpper().Equals(_fieldName); });
        }

        /// <summary>
        /// Returns the live list, so callers and subclasses add fields to the message directly.
        /// </summary>
        public List<NetworkMessageField> Fields
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fields;
            }
        }
    }
}
