namespace Quatevia.Network
{
	/// <summary>
	/// NetworkListener delegate for events handling involving a data sending (new data sended).
	/// </summary>
	/// <remarks>
	/// Sender is filled by concerned NetworkConnection. To get the concerned listener, use NetworkConnection.Listener.
	/// </remarks>
	public delegate void NetworkEmissionEventHandler(object sender, NetworkDataSendedEventArgs e);
	
	/// <summary>
	/// Network's data sended events arguments.
	/// </summary>
	public class NetworkDataSendedEventArgs : NetworkConnectionEventArgs
	{
		//! Sended data.
		private object sendedData;

		//! Flag to indicate if the data can be sended (true) or not (false).
		private bool allow;

		/// <summary>
		/// Initialize a new instance of NetworkDataSendedEventArgs class.
		/// </summary>
		/// <param name="_connection">Connection which the data are sended.</param>
		/// <param name="_sendedData">Sended data.</param>
		public NetworkDataSendedEventArgs(NetworkConnection _connection, object _sendedData)
			: base(_connection)
		{
			allow = true;

			sendedData = _sendedData;
		}

		/// <summary>
		/// Get sended data.
		/// </summary>
		public object SendedData
		{
			get { return sendedData; }
		}

		/// <summary>
		/// Set/Get allow flag (data can be sended by listener, true, or not, false).
		/// </summary>
		public bool Allow
		{
			get { return allow; }
			set { allow = value; }
		}
	}
}
