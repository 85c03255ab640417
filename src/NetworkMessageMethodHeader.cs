/*
 * A message that describes a method call on a remote object. It carries the object id, the method
 * name, the return type and a nested NetworkMessageMethodParametersTypes that lists the parameter
 * types. CreateFields declares the four fields with defaults, and the MethodInfo constructor fills
 * them by reflection. The property names must map onto these field names: ReturnedType reads the
 * field "ReturnType".
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageMethodHeader : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            // ObjectId defaults to 0 and MethodName to empty, so their getters work before
            // anything is set; ReturnType and ParametersTypes start null.
            Fields.Add(new NetworkMessageField("ObjectId", 0));
            Fields.Add(new NetworkMessageField("MethodName", String.Empty));
            Fields.Add(new NetworkMessageField("ReturnType", null));
            Fields.Add(new NetworkMessageField("ParametersTypes", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageMethodHeader(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageMethodHeader(int _objectId, MethodInfo _methodInfo)
            : base("NetworkMessageMethodHeader", Messages.Network.NetworkMessageMethodHeaderDescription)
        {
            ObjectId = _objectId;
            MethodName = _methodInfo.Name;
            ReturnedType = _methodInfo.ReturnType;
            // For Foo(int, string), the nested message receives Int32 and String as Parameter0 and
            // Parameter1, with ParametersCount 2, and is serialized as this field's value.
            ParametersTypes = new NetworkMessageMethodParametersTypes(Array.ConvertAll(_methodInfo.GetParameters(), p => p.ParameterType));
        }

        public int ObjectId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (int)FieldByName("ObjectId").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ObjectId").Value = value;
            }
        }
        public string MethodName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (string)FieldByName("MethodName").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("MethodName").Value = value;
            }
        }

        /// <summary>
        /// The property is named ReturnedType but reads and writes the field "ReturnType" declared
        /// in CreateFields.
        /// </summary>
        public Type ReturnedType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (Type)FieldByName("ReturnType").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ReturnType").Value = value;
            }
        }
        
        public NetworkMessageMethodParametersTypes ParametersTypes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (NetworkMessageMethodParametersTypes)FieldByName("ParametersTypes").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ParametersTypes").Value = value;
            }
        }
    }
}
