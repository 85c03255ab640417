/*
 * Lists method parameter types as a message: a ParametersCount field followed by one field per
 * type, named Parameter0, Parameter1 and so on. ParameterType reads one back by index through the
 * name lookup. Both method headers and object instantiation requests nest it.
 */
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
            // The count defaults to 0, so an instance built from a null array still reads a count
            // of 0.
            Fields.Add(new NetworkMessageField("ParametersCount", 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageMethodParametersTypes(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Writes each type under "Parameter" and its index, the names ParameterType reads; a null
        /// array means no parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageMethodParametersTypes(Type[] _parametersTypes)
            : base("NetworkMessageMethodParametersTypes", Messages.Network.NetworkMessageMethodParamsDescDescription)
        {
            if (_parametersTypes != null)
            {
                for (int i = 0; i < _parametersTypes.Length; i++)
                    Fields.Add(new NetworkMessageField("Parameter" + i.ToString(), _parametersTypes[i]));
                // For three types, the fields end up as ParametersCount, Parameter0, Parameter1
                // and Parameter2, with the count set to 3 after the parameters are added.
                ParametersCount = _parametersTypes.Length;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Type ParameterType(int _index)
        {
            // An index outside 0 to ParametersCount−1 finds no field; FieldByName then returns
            // null and reading Value throws NullReferenceException.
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
