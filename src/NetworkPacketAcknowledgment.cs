/*
 * Carries the number of an acknowledged packet and rebuilds it through .NET serialization, which
 * calls GetObjectData to store it and the special constructor to read it back. Both sides must use
 * the same "id" key.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace Quatevia.Network
{
    [Serializable]
    public class NetworkPacketAcknowledgment : ISerializable
    {
        #region Variables
        private int id;
        #endregion

        #region Implementation of ISerializable
        //Serialization function.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The "id" key must match the key read in the deserialization constructor, or
            // rebuilding throws.
            info.AddValue("id", id);
        }

        //Deserialization function.
        public NetworkPacketAcknowledgment(SerializationInfo info, StreamingContext context)
        {
            // GetValue returns an object, so the cast unboxes it back to an int.
            id = (int)info.GetValue("id", typeof(int));

        }
        #endregion

        #region Accessors
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        #endregion

        #region Constructor
        public NetworkPacketAcknowledgment(int _id)
        {
            id = _id;
        }
        #endregion

        public override string ToString()
        {
            System.Text.StringBuilder myString = new StringBuilder();
            // For id 7 this builds "NACK{7}Recu.7{/NACK}", writing the number twice.
            myString.Append("NACK{");
            myString.Append(id);
            myString.Append("}Recu.");
            myString.Append(id.ToString());
            myString.Append("{/NACK}");

            return myString.ToString();
        }
    }
}
