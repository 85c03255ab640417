/*
 * Client dialog that only inherits NetworkClientDialog; its Begin and Receive do nothing.
 */
namespace Quatevia.Network
{
	public class NetworkClientPropertyGetDialog : NetworkClientDialog
	{
		public NetworkClientPropertyGetDialog(NetworkClientDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
		{
			/* Dialogue client serveur de type PropertyGet
			 */
		}
	}
}
