/*
 * Signature a connection-closed handler must match, taking the sender and
 * NetworkConnectionEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkConnectionClosedEventHandler(object sender, NetworkConnectionEventArgs e);
}
