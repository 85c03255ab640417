/*
 * Client-side dialog base. It replaces the dialog name and, for the dialogs built with a dialog
 * type and messages, runs their steps: Begin asks the server for that dialog type, each true value
 * that the server answers lets the next message go, and the value that answers the last message
 * ends the dialog. Any other answer aborts it. The dialogs built without messages leave all
 * behaviour to NetworkDialog and their own overrides.
 */
namespace Quatevia.Network
{
	public class NetworkClientDialog : NetworkDialog
	{
		private int dialogType;
		private NetworkMessage[] messages;
		private int sentMessages;

		public NetworkClientDialog(NetworkClientDispatcher _dispatcher, int _connexionId) : base(_dispatcher, _connexionId)
		{
			name = Messages.Dispatcher.NetworkClientDialogName;
		}

		protected NetworkClientDialog(NetworkClientDispatcher _dispatcher, int _connexionId, int _dialogType, params NetworkMessage[] _messages) : this(_dispatcher, _connexionId)
		{
			dialogType = _dialogType;
			messages = _messages;
		}

		public override void Begin()
		{
			base.Begin();
			if (messages != null)
			{
				sentMessages = 0;
				Send(new NetworkMessageDialogBegin(dialogType));
			}
		}

		public override void Receive(NetworkMessage _message)
		{
			base.Receive(_message);
			if (messages == null)
				return;

			if (!(_message is NetworkMessageValue))
				Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
			else if (sentMessages == messages.Length)
				End((_message as NetworkMessageValue).Value, true);
			else if (true.Equals((_message as NetworkMessageValue).Value))
				Send(messages[sentMessages++]);
			else
				Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherDialogRefused, GetType().Name)), true);
		}
	}
}
