/*
 * Event data carrying the NetworkConnection an event concerns. The instantiation and release event
 * data types derive from it, so each of them also exposes that connection.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    public class NetworkConnectionEventArgs : EventArgs
    {
        private NetworkConnection connection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnectionEventArgs(NetworkConnection _connection)
        {
            this.connection = _connection;
        }

        #region Properties
        public NetworkConnection Connection
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return connection; }
        }
        #endregion
    }
}
