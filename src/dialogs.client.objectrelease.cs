/*
 * Client dialog that releases a server object: once the server accepts the dialog it sends the
 * object id, and ends on the server's answer.
 */
namespace Quatevia.Network
{
	public class NetworkClientObjectReleaseDialog : NetworkClientDialog
	{
		public NetworkClientObjectReleaseDialog(NetworkClientDispatcher _dispatcher, int _connexionId, int _objectId)
			: base(_dispatcher, _connexionId, Constants.DialogTypes.ObjectRelease, new NetworkMessageObjectRelease(_objectId))
		{
			/* Dialogue client serveur de type ObjectRelease
			 */
		}
	}
}
