/*
 * Client dialog that adds nothing to NetworkClientDialog, so Begin and Receive keep the base no-op
 * behaviour.
 */
namespace Quatevia.Network
{
	public class NetworkClientObjectReleaseDialog : NetworkClientDialog
	{
		public NetworkClientObjectReleaseDialog(NetworkClientDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
		{
			/* Dialogue client serveur de type ObjectRelease
			 */
		}
	}
}
