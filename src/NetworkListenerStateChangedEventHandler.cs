/*
 * Listener state-change callback that receives the sender together with NetworkListenerEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkListenerStateChangedEventHandler(object sender, NetworkListenerEventArgs e);
}
