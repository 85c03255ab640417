namespace Quatevia.Network
{
	/// <summary>
	/// NetworkListener delegate for events handling involving a data reception (new data received, sendings...).
	/// </summary>
	/// <remarks>
	/// Sender is filled by concerned NetworkConnection. To get the concerned listener, use NetworkConnection.Listener.
	/// </remarks>
	public delegate void NetworkReceptionEventHandler(object sender, NetworkDataReceivedEventArgs e);

	/// <summary>
	/// Network's data received events arguments.
	/// </summary>
	public class NetworkDataReceivedEventArgs : NetworkConnectionEventArgs
	{
		//! Received data.
		private object receivedData;

		//! Flag to indicate if the data has been handled (true) or not (false).
		private bool handled;

		/// <summary>
		/// Initialize a new instance of NetworkDataReceivedEventArgs class.
		/// </summary>
		/// <param name="_connection">Connection which the data were received by.</param>
		/// <param name="_receivedData">Data received from connection.</param>
		public NetworkDataReceivedEventArgs(NetworkConnection _connection, object _receivedData)
			: base(_connection)
		{
			receivedData = _receivedData;
		}

		/// <summary>
		/// Get received data.
		/// </summary>
		public object ReceivedData
		{
			get { return receivedData; }
		}

		/// <summary>
		/// Set/Get handled flag (data handled by listener, true, or not, false).
		/// </summary>
		public bool Handled
		{
			get { return handled; }
			set { handled = value; }
		}
	}
}
