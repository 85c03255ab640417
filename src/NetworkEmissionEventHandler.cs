/*
 * Send-side callback whose argument type is NetworkDataSendedEventArgs, taken together with the
 * sender.
 */
namespace Quatevia.Network
{
	public delegate void NetworkEmissionEventHandler(object sender, NetworkDataSendedEventArgs e);
}
