/*
 * Client dialog that sets a property of a server object: once the server accepts the dialog it
 * sends the property header, then the value, and ends on the server's answer.
 */
namespace Quatevia.Network
{
	public class NetworkClientPropertySetDialog : NetworkClientDialog
	{
		public NetworkClientPropertySetDialog(NetworkClientDispatcher _dispatcher, int _connexionId, NetworkMessagePropertyHeader _propertyHeader, object _value)
			: base(_dispatcher, _connexionId, Constants.DialogTypes.PropertySet, _propertyHeader, new NetworkMessageValue(_value))
		{
			/* Dialogue client serveur de type PropertySet
			 */
		}
	}
}
