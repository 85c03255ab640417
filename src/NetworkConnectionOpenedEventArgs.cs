namespace Quatevia.Network
{
	/// <summary>
	/// NetworkListener delegate for events handling involving a new opened connection.
	/// </summary>
	/// <remarks>
	/// Sender is filled by concerned NetworkConnection. To get the concerned listener, use NetworkConnection.Listener.
	/// </remarks>
	public delegate void NetworkConnectionOpenedEventHandler(object sender, NetworkConnectionOpenedEventArgs e);
	
	/// <summary>
	/// NetworkListener's connection events arguments.
	/// </summary>
	public class NetworkConnectionOpenedEventArgs : NetworkConnectionEventArgs
	{
		//! Identify if the connection is accepted or not by listener.
		private bool acceptConnection;

		/// <summary>
		/// Initialize a new instance of NetworkConnectionOpenedEventArgs class.
		/// </summary>
		/// <param name="_connection">Connection involved by event.</param>
		/// <param name="_acceptConnection">Flag to indicate if the connection is authorized (true) or not (false).</param>
		public NetworkConnectionOpenedEventArgs(NetworkConnection _connection, bool _acceptConnection)
			: base(_connection)
		{
			acceptConnection = _acceptConnection;
		}

		/// <summary>
		/// Set/Get accept connection flag (allow a connection, or not).
		/// </summary>
		public bool AcceptConnection
		{
			get { return acceptConnection; }
			set { acceptConnection = value; }
		}
	}
}
