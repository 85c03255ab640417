/*
 * A request to create an object, holding the type name as a string and the constructor's parameter
 * types as a nested NetworkMessageMethodParametersTypes. CreateFields declares both fields, and
 * the main constructor fills them.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageObjectInstanciation : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            Fields.Add(new NetworkMessageField("TypeName", string.Empty));
            Fields.Add(new NetworkMessageField("Constructor", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageObjectInstanciation(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageObjectInstanciation(string _typeName, Type[] _constructorParametersTypes)
            : base("NetworkMessageObjectInstanciation", Messages.Network.NetworkMessageObjectInstanciationDescription)
        {
            TypeName = _typeName;
            // The nested message is always created; a null array gives a count of 0 and no
            // Parameter fields.
            ConstructorParametersTypes = new NetworkMessageMethodParametersTypes(_constructorParametersTypes);
        }

        public string TypeName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (string)FieldByName("TypeName").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("TypeName").Value = value;
            }
        }

        /// <summary>
        /// The property is named ConstructorParametersTypes but is stored under the field name
        /// "Constructor".
        /// </summary>
        public NetworkMessageMethodParametersTypes ConstructorParametersTypes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (NetworkMessageMethodParametersTypes)FieldByName("Constructor").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("Constructor").Value = value;
            }
        }
    }
}
