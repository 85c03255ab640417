/*
 * A message holding a single ConnectionId field, which CreateFields creates as null and the typed
 * property reads and writes. It can be built only through its serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageConnectionShutdown : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            Fields.Add(new NetworkMessageField("ConnectionId", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageConnectionShutdown(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
        public int ConnectionId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Unboxing the null default to int throws NullReferenceException, so this getter
                // works only after a value has been stored or restored.
                return (int)FieldByName("ConnectionId").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ConnectionId").Value = value;
            }
        }
    }
}
