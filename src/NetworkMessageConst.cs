/*
 * Keys under which a NetworkPacket stores its fields when serialized, and the prefixes of the
 * object events that the server dispatcher writes to the event log.
 */
namespace Quatevia.Network
{
	public static class NetworkMessageConst
	{
		public const string MSG_NET_PACKET_ID = "PacketId";
		public const string MSG_NET_PACKET_CONTENT = "PacketContent";

		public const string EVENT_UNINSTANCIABLE_OBJECT = "Uninstanciable object ";
		public const string EVENT_INSTANCIATED_OBJECT = "Instanciated object ";
		public const string EVENT_RELEASED_OBJECT = "Released object ";
	}
}
