/*
 * Base for both sides of a dialog, a sequence of messages exchanged over one connection through a
 * NetworkDispatcher. Subclasses override Begin and Receive to drive their steps and finish with
 * End (success) or Abort (failure). Both record the outcome in Result and State, remove the dialog
 * from the dispatcher's list when FreeClosedDialogs is set, and notify the peer only when this
 * side initiated the ending.
 */
using System;

namespace Quatevia.Network
{
	public abstract class NetworkDialog
	{
		private int connectionId;
		private NetworkDialogState state;
		private NetworkDispatcher dispatcher;
		private object result;
		protected string name;
		
		public NetworkDialog(NetworkDispatcher _dispatcher, int _connexionId)
		{
			name = Messages.Dispatcher.NetworkDialogName;
			dispatcher = _dispatcher;
			connectionId = _connexionId;
		}

		public virtual void Begin()
		{
			// Fonction virtuelle : démarrage du dialogue
		}
		
		/// <summary>
		/// Result holds the returned value here, while Abort stores the exception in the same
		/// field, so callers must check State to tell them apart.
		/// </summary>
		public virtual void End(object _result, bool _isInitiator)
		{
			// The end notice goes out before the state changes, so a caller waiting on State
			// cannot begin its next dialog before the peer has been told this one ended; the
			// state changes even if the notice fails.
			try
			{
				if (_isInitiator)
				{
					Send(new NetworkMessageDialogEnd(_result));
				}
			}
			finally
			{
				Finish(_result, NetworkDialogState.Terminated);
			}
		}

		public void Abort(Exception ex, bool _isInitiator)
		{
			// The abort notice goes out only if the connection still exists and is connected, so
			// aborting after a close does not write to a dead connection. Like the end notice, it
			// is sent before the state lets a waiting caller go on.
			try
			{
				if (_isInitiator)
				{
					NetworkConnection c = dispatcher.Listener.ConnectionById(connectionId);
					if (c != null && c.Connected)
					{
						Send(new NetworkMessageDialogAbort(ex));
					}
				}
			}
			finally
			{
				Finish(ex, NetworkDialogState.TerminatedNotCompleted);
			}
		}

		private void Finish(object _result, NetworkDialogState _state)
		{
			result = _result;
			state = _state;

			if (dispatcher.FreeClosedDialogs)
			{
				dispatcher.Dialogs.Remove(this);
			}
		}
		
		public virtual void Receive(NetworkMessage _message)
		{
			// Fonction virtuelle : gestion des messages lors du dialogue
		}
		
		/// <summary>
		/// Every send is routed through the dispatcher by connectionId, so changing ConnectionId
		/// redirects later messages.
		/// </summary>
		public virtual void Send(NetworkMessage _message)
		{
			dispatcher.Send(connectionId, _message);
		}
		
		public virtual void Execute()
		{
			// Fonction virtuelle à prévoir sur les dialogues coté serveur afin
			// d'exécuter la demande du client
		}
		
		public int ConnectionId {get { return connectionId;} set {connectionId = value;}}
		public NetworkDialogState State {get {return state;}}
		public NetworkDispatcher Dispatcher {get {return dispatcher;}}
		public object Result {get {return result;}}
		public string Name {get {return name;}}
	}
}
