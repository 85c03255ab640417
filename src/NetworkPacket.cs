using System;
using System.Text;
using System.Runtime.Serialization;


namespace Quatevia.Network
{
	/// <summary>
	/// Network packet class.
	/// </summary>
	/// <remarks>
	/// Packets are used to send/receive application's data.
	/// </remarks>
	[Serializable]
	public class NetworkPacket : ISerializable
	{
		private static int PacketCounter;

		//! Packet's content.
		private ISerializable content;

		//! Packet's identifier (auto incremented for each new packet).
		private int id;


		#region Serialization/deserialization implemtation.
		/// <summary>
		/// ISerializable.GetObjectData implementation (serialization method).
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(NetworkMessageConst.MSG_NET_PACKET_ID, id);
			info.AddValue(NetworkMessageConst.MSG_NET_PACKET_CONTENT, content);
		}

		/// <summary>
		/// Deserialization constructor.
		/// </summary>
		public NetworkPacket(SerializationInfo info, StreamingContext context)
		{
			id = (int)info.GetValue(NetworkMessageConst.MSG_NET_PACKET_ID, typeof(int));
			content = (ISerializable)info.GetValue(NetworkMessageConst.MSG_NET_PACKET_CONTENT, typeof(ISerializable));
		}
		#endregion Serialization/deserialization implementation.


		/// <summary>
		/// Initialize a new NetworkPacket instance.
		/// </summary>
		/// <param name="_content">Packet content.</param>
		public NetworkPacket(ISerializable _content)
		{
			id = ++PacketCounter;

			content = _content;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("Network packet number ");
			sb.Append(id);
			sb.Append("{ Packet content : ");
			sb.Append(content == null ? "null" : content.ToString());
			sb.Append("}");

			return sb.ToString();
		}

		#region Accessors
		public ISerializable Content
		{
			get { return content; }
			set { content = value; }
		}

		public int Id
		{
			get { return id; }
		}
		#endregion Accessors
	}
}
