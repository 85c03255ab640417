/*
 * Receive-side callback that receives the sender together with NetworkDataReceivedEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkReceptionEventHandler(object sender, NetworkDataReceivedEventArgs e);
}
