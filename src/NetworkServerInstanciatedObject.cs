/*
 * Pairs an object held on the server with a connection id and an object id. All three are private
 * fields set only in the constructor and exposed through get-only properties, so an instance never
 * changes what it refers to.
 */
using Quatevia.Tools;

namespace Quatevia.Network
{
    public class NetworkServerInstanciatedObject
    {
        int connectionId;
        int objectId;
        object instanciatedObject;

        public NetworkServerInstanciatedObject(int _connectionId, int _objectId, object _instanciatedObject)
        {
            connectionId = _connectionId;
            objectId = _objectId;
            instanciatedObject = _instanciatedObject;
        }

        public int ConnectionId
        {
            get { return connectionId; }
        }

        public int ObjectId
        {
            get { return objectId; }
        }

        public object InstanciatedObject
        {
            get { return instanciatedObject; }
        }
    }
}
