/*
 * Client dialog with no steps of its own: it sends nothing on Begin and ignores replies.
 */
namespace Quatevia.Network
{
	public class NetworkClientPropertySetDialog : NetworkClientDialog
	{
		public NetworkClientPropertySetDialog(NetworkClientDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
		{
			/* Dialogue client serveur de type PropertySet
			 */
		}
	}
}
