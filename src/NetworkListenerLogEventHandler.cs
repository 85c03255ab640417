/*
 * Signature for listener log handlers, taking the sender and NetworkListenerLogEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkListenerLogEventHandler(object sender, NetworkListenerLogEventArgs e);
}
