using System;

namespace Quatevia.Network
{
	/// <summary>
	/// NetworkListener delegate for events handling involving a listener (object instanciations, reiterate events...).
	/// </summary>
	/// <remarks>
	/// Sender is filled by concerned NetworkListener.
	/// </remarks>
	public delegate void NetworkListenerEventHandler(object sender, NetworkListenerEventArgs e);

	/// <summary>
	/// NetworkListener events arguments object.
	/// </summary>
	public class NetworkListenerEventArgs : EventArgs
	{
		//! Concerned listener.
		private NetworkListener listener;

		/// <summary>
		/// Initialize a new instance of NetworkListenerEventArgs class.
		/// </summary>
		/// <param name="_listener"></param>
		public NetworkListenerEventArgs(NetworkListener _listener)
		{
			listener = _listener;
		}

		public NetworkListener Listener
		{
			get { return listener; }
		}
	}
}
