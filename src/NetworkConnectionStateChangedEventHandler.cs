/*
 * State-change callback sharing NetworkConnectionEventArgs with the closed handler, so one method
 * can subscribe to both.
 */
namespace Quatevia.Network
{
	public delegate void NetworkConnectionStateChangedEventHandler(object sender, NetworkConnectionEventArgs e);
}
