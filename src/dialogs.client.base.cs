/*
 * Client-side dialog base; it only replaces the dialog name and leaves all behaviour to
 * NetworkDialog.
 */
namespace Quatevia.Network
{
	public class NetworkClientDialog : NetworkDialog
	{		
		public NetworkClientDialog(NetworkClientDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
		{
			name = Messages.Dispatcher.NetworkClientDialogName;
		}
	}
}
