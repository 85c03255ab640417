using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageMethodParametersTypes : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            Fields.Add(new NetworkMessageField("ParametersCount", 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageMethodParametersTypes(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Type ParameterType(int _index)
        {
            return (Type)FieldByName("Parameter" + _index.ToString()).Value;
        }


        public int ParametersCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (int)FieldByName("ParametersCount").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ParametersCount").Value = value;
            }
        }
    }
}
