/*
 * Server side of releasing an object: the object release descriptor that the client sends goes to
 * ReleaseObject and is confirmed; a failure aborts the dialog with its exception.
 */
using System;
using Quatevia.Tools;

namespace Quatevia.Network
{
    public class NetworkServerObjectReleaseDialog 
		: 
		NetworkServerDialog
    {
        public NetworkServerObjectReleaseDialog(NetworkServerDispatcher _dispatcher, int _connexionId):base(_dispatcher, _connexionId)
        {
        }

        public override void Receive(NetworkMessage _message)
        {
            base.Receive(_message);
            try
            {
                ServerDispatcher.ReleaseObject(ConnectionId, (NetworkMessageObjectRelease)_message);
                Send(new NetworkMessageValue(true));
            }
            catch (Exception _exception)
            {
                Abort(_exception, true);
            }
        }
    }
}
