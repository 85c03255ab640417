/*
 * A named value of any type, which is the unit every message is built from. It serializes as the
 * pair FieldName and FieldValue. Because the value is stored and restored as object, the value's
 * own type decides whether the field can be serialized.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageField : ISerializable
    {
        private string fieldName;
        private Object fieldValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("FieldName", fieldName);
            info.AddValue("FieldValue", fieldValue);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageField(SerializationInfo info, StreamingContext context)
        {
            fieldName = (string)info.GetValue("FieldName", typeof(string));
            // The value is read back as object, so it returns with its original runtime type and
            // the typed properties cast it.
            fieldValue = info.GetValue("FieldValue", typeof(object));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageField(string _name, Object _value)
        {
            fieldName = _name;
            fieldValue = _value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("<");
            // Name 5 renders as "<ObjectId>5</ObjectId>" for a field ObjectId holding 5. A null
            // name prints "unknown" in both tags, and a null value prints "-".
            result.Append((fieldName == null) ? "unknown" : fieldName);
            result.Append(">");
            result.Append((fieldValue == null) ? "-" : fieldValue.ToString());
            result.Append("</");
            result.Append((fieldName == null) ? "unknown" : fieldName);
            result.Append(">");
            return result.ToString();
        }
        public String Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fieldName;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Renaming a field changes which FieldByName lookups find it, since they match on
                // this name.
                fieldName = value;
            }
        }

        public Object Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fieldValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                fieldValue = value;
            }
        }

    }
}
