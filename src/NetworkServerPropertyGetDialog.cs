/*
 * Server dialog with no behaviour of its own; the constructor only forwards dispatcher and
 * connection id.
 */
using Quatevia.Tools;

namespace Quatevia.Network
{
    public class NetworkServerPropertyGetDialog
		: 
		NetworkServerDialog
    {
        public NetworkServerPropertyGetDialog(NetworkServerDispatcher _dispatcher, int _connexionId)
            : base(_dispatcher, _connexionId)
        {
        }
    }
}
