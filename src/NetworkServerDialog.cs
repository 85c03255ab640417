/*
 * Server-side dialog for one connection. It passes the dispatcher and connection id to
 * NetworkDialog, names itself "ServerDialog", and exposes the base dispatcher cast back to
 * NetworkServerDispatcher.
 */
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    public class NetworkServerDialog : NetworkDialog
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkServerDialog(NetworkServerDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
        {
            this.name = "ServerDialog";
        }

        public NetworkServerDispatcher ServerDispatcher
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                // The as cast yields null if Dispatcher holds anything other than a
                // NetworkServerDispatcher.
                return Dispatcher as NetworkServerDispatcher;
            }
        }
    }
}
