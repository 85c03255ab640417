using System;

namespace Quatevia.Network
{
	/// <summary>
	/// NetworkListener delegate for events handling involving a log event.
	/// </summary>
	/// <remarks>
	/// Sender is filled by concerned NetworkListener.
	/// </remarks>
	public delegate void NetworkListenerLogEventHandler(object sender, NetworkListenerLogEventArgs e);
	
	/// <summary>
	/// NetworkListener log events arguments object.
	/// </summary>
	public class NetworkListenerLogEventArgs : EventArgs
	{
		//! Network event's log.
		private NetworkEvent networkEvent;

		/// <summary>
		/// Initialize a new NetworkListenerLogEventArgs instance.
		/// </summary>
		/// <param name="_event">Event to log.</param>
		public NetworkListenerLogEventArgs(NetworkEvent _event)
		{
			networkEvent = _event;
		}

		public NetworkEvent NetworkEvent
		{
			get { return networkEvent; }
		}
	}
}
