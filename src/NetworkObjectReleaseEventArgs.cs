/*
 * Event data for releasing an object on a connection. It carries the connection through the base
 * class and the released instance, which a handler can replace through the setter.
 */
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    public class NetworkObjectReleaseEventArgs : NetworkConnectionEventArgs
    {
        private object instanciatedObject;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkObjectReleaseEventArgs(NetworkConnection _connection, object _instanciatedObject): base (_connection)
        {
            this.instanciatedObject = _instanciatedObject;
        }

        public object InstanciatedObject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return instanciatedObject; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { instanciatedObject = value; }
        }
    }
}
