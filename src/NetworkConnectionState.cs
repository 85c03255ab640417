/*
 * Connection states numbered from 0 in declared order, so Closed, being 0, is the default value.
 */
namespace Quatevia.Network
{
	public enum NetworkConnectionState
	{
		Closed,
		Listening,
		Sending,
		Receiving
	}
}
