/*
 * Remote object release callback that receives the sender together with
 * NetworkObjectReleaseEventArgs.
 */
namespace Quatevia.Network
{
	public delegate void NetworkObjectReleaseEventHandler(object sender, NetworkObjectReleaseEventArgs e);
}
