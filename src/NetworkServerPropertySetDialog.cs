/*
 * Server side of setting a property: the property header that the client sends first is
 * confirmed, then the value that follows goes to CallPropertySet and is confirmed in turn; a
 * failure aborts the dialog with its exception.
 */
using System;
using Quatevia.Tools;

namespace Quatevia.Network
{
    public class NetworkServerPropertySetDialog : NetworkServerDialog
    {
        NetworkMessagePropertyHeader propertyHeader;

        public NetworkServerPropertySetDialog(NetworkServerDispatcher _dispatcher, int _connexionId)
            : base(_dispatcher, _connexionId)
        {
        }

        public override void Receive(NetworkMessage _message)
        {
            base.Receive(_message);
            try
            {
                if (propertyHeader == null)
                    propertyHeader = (NetworkMessagePropertyHeader)_message;
                else
                    ServerDispatcher.CallPropertySet(ConnectionId, propertyHeader.ObjectId, propertyHeader, (NetworkMessageValue)_message);
                Send(new NetworkMessageValue(true));
            }
            catch (Exception _exception)
            {
                Abort(_exception, true);
            }
        }
    }
}
