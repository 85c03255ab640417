/*
 * Signature a connection-opened handler must match, taking the sender and
 * NetworkConnectionOpenedEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkConnectionOpenedEventHandler(object sender, NetworkConnectionOpenedEventArgs e);
}
