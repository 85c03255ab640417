/*
 * Kinds of network events numbered 0 to 11 in declared order, with Misc as 0 and the default;
 * inserting a member renumbers every member after it.
 */
namespace Quatevia.Network
{
	public enum NetworkEventType
	{
		Misc,
		ConnectionOpened,
		ConnectionRejected,
		ConnectionClosed,
		ListenerOpened,
		ListenerClosed,
		Exception,
		DataReceived,
		DataSent,
		ObjectInstanciated,
		ObjectInstanciationRejected,
		ObjectReleased
	}
}
