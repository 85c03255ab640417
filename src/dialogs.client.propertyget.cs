/*
 * Client dialog that reads a property of a server object: once the server accepts the dialog it
 * sends the property header, and the value that comes back ends the dialog as its Result.
 */
namespace Quatevia.Network
{
	public class NetworkClientPropertyGetDialog : NetworkClientDialog
	{
		public NetworkClientPropertyGetDialog(NetworkClientDispatcher _dispatcher, int _connexionId, NetworkMessagePropertyHeader _propertyHeader)
			: base(_dispatcher, _connexionId, Constants.DialogTypes.PropertyGet, _propertyHeader)
		{
			/* Dialogue client serveur de type PropertyGet
			 */
		}
	}
}
