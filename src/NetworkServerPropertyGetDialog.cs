/*
 * Server side of reading a property: the property header that the client sends is answered with
 * the value that CallPropertyGet reads; a failure aborts the dialog with its exception.
 */
using System;
using Quatevia.Tools;

namespace Quatevia.Network
{
    public class NetworkServerPropertyGetDialog
		: 
		NetworkServerDialog
    {
        public NetworkServerPropertyGetDialog(NetworkServerDispatcher _dispatcher, int _connexionId)
            : base(_dispatcher, _connexionId)
        {
        }

        public override void Receive(NetworkMessage _message)
        {
            base.Receive(_message);
            try
            {
                NetworkMessagePropertyHeader propertyHeader = (NetworkMessagePropertyHeader)_message;
                Send(ServerDispatcher.CallPropertyGet(ConnectionId, propertyHeader.ObjectId, propertyHeader));
            }
            catch (Exception _exception)
            {
                Abort(_exception, true);
            }
        }
    }
}
