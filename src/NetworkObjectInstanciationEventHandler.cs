/*
 * Remote object creation callback that receives the sender together with
 * NetworkObjectInstantiationEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkObjectInstanciationEventHandler(object sender, NetworkObjectInstantiationEventArgs e);
}
