/*
 * A message naming, by integer ObjectId, an object to release. CreateFields creates the field as
 * null, and the int constructor or deserialization fills it.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageObjectRelease : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            Fields.Add(new NetworkMessageField("ObjectId", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageObjectRelease(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageObjectRelease(int _objectId)
            : base("NetworkMessageObjectRelease", Messages.Network.NetworkMessageObjectReleaseDescription)
        {
            ObjectId = _objectId;
        }

        public int ObjectId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Unboxing a null value to int throws NullReferenceException, so the field must
                // have been set before it is read.
                return (int)FieldByName("ObjectId").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("ObjectId").Value = value;
            }
        }
    }
}
