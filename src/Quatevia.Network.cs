/*
 * Keeps a list of dialogs, each tied to one network connection, and routes data arriving from a
 * NetworkListener to the one begun dialog of that connection. The abstract dispatcher creates no
 * listener and subscribes to no events: a subclass must set the listener field and hook its events
 * to the protected listener_ handlers, as the client dispatcher does in its constructor. Incoming
 * begin messages open a dialog through the subclass's CreateDialog, end and abort messages finish
 * the dialog, and any other message goes to its Receive. The client dispatcher opens its own
 * dialogs for remote calls and pumps the listener until each dialog leaves the Begun state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using Quatevia.Tools;

namespace Quatevia.Network
{
    /// <summary>
    /// Base members read the listener field freely, so it must be assigned, normally in the
    /// subclass constructor, before Listen, Send, Close or any lookup that touches it.
    /// </summary>
    public abstract class NetworkDispatcher : IDisposable
    {
        public const int AllConnections = 0;

        protected NetworkListener listener;

        /// <summary>
        /// Dialogs are added when opened and removed only by Close, so ended and aborted ones stay
        /// here; every lookup filters on the Begun state.
        /// </summary>
        private List<NetworkDialog> dialogs;

        private bool freeClosedDialogs;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkDispatcher()
        {
            dialogs = new List<NetworkDialog>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_DataReceived(object sender, NetworkDataReceivedEventArgs e)
        {
            // Outside subscribers see the data first, with the listener's sender rather than this
            // dispatcher; if one of them sets Handled, the dispatcher does nothing more with it.
            if (DataReceived != null)
            {
                DataReceived(sender, e);
                if (e.Handled)
                    return;
            }

            // Looked up once, before any processing, so the catch block below works on this dialog
            // even if a begin message opens a new one.
            NetworkDialog dialog = OpenedDialogByConnectionId(e.Connection.Id);
            // Handled defaults to true; each branch that leaves the data to others sets it back to
            // false.
            e.Handled = true;

            try
            {
                // An error value from the peer aborts the current dialog; without a dialog it is
                // left unhandled for others.
                if (e.ReceivedData is NetworkMessageValue && (e.ReceivedData as NetworkMessageValue).Value is Exception)
                {
                    if (dialog != null)
                    {
                        NetworkMessageValue value = e.ReceivedData as NetworkMessageValue;
                        dialog.Abort(value.Value as Exception, true);
                    }
                    else
                        e.Handled = false;
                    return;
                }

                // A begin message always goes through OpenDialog, which aborts any dialog already
                // begun on this connection before creating the new one. The reply tells the peer
                // whether CreateDialog returned a dialog.
                if (e.ReceivedData is NetworkMessageDialogBegin)
                {
                    NetworkDialog openedDialog = OpenDialog(e.Connection.Id, (e.ReceivedData as NetworkMessageDialogBegin).DialogType);
                    listener.Send(e.Connection.Id, new NetworkMessageValue(openedDialog != null));
                    return;
                }

                // End or abort messages for a connection with no begun dialog are left unhandled
                // and produce no error reply.
                if (dialog == null && (e.ReceivedData is NetworkMessageDialogEnd || e.ReceivedData is NetworkMessageDialogAbort))
                {
                    e.Handled = false;
                    return;
                }
                else if (dialog == null)
                {
                    // Any other message with no dialog to receive it gets an error sent back to
                    // the peer, and stays marked handled.
                    Send(e.Connection.Id, new NetworkMessageValue(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherNoOpenedDialog, e.Connection.Id))));
                    return;
                }
                else if (e.ReceivedData is NetworkMessageDialogEnd)
                {
                    // End and abort coming from the peer pass false as the second argument; those
                    // raised on this side pass true.
                    dialog.End((e.ReceivedData as NetworkMessageDialogEnd).DialogResult, false);
                }
                else if (e.ReceivedData is NetworkMessageDialogAbort)
                {
                    dialog.Abort((e.ReceivedData as NetworkMessageDialogAbort).DialogException, false);
                }
                else if (e.ReceivedData is NetworkMessage)
                    dialog.Receive(e.ReceivedData as NetworkMessage);
                else
                {
                    // Data that is not a NetworkMessage gets an error reply naming both its type
                    // and the expected base type, and is left unhandled.
                    Send(e.Connection.Id, new NetworkMessageValue(new DispatcherException(String.Format(Messages.Dispatcher.DispatcherHandleMessagesOnly, e.ReceivedData.GetType().FullName, typeof(NetworkMessage).FullName))));
                    e.Handled = false;
                }
            }
            catch (Exception ex)
            {
                // Any failure while routing is wrapped with this dispatcher's type name. It aborts
                // the dialog found earlier, or is logged against the remote address when there was
                // none.
                DispatcherException dialogException = new DispatcherException(string.Format(Messages.Dispatcher.DispatcherReceptionException, GetType().Name, ex.Message), ex);
                if (dialog == null)
                {
                    listener.AddEventToLog(new NetworkEvent(NetworkEventType.Exception, e.Connection.RemoteIPAdress, ex, ""));
                    e.Handled = false;
                }
                else
                    dialog.Abort(dialogException, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected abstract NetworkDialog CreateDialog(int _connectionId, int _dialogType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Listen()
        {
            // Passing no address leaves the listener's current endpoint unchanged.
            Listen(null, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Listen(string _ipAddress, int _port)
        {
            // A listener that is not closed is closed first, which also aborts every begun dialog
            // and empties the dialog list.
            if (listener.State != NetworkListenerState.Closed)
                Close();
            // The port is used only when an address is given; for example ("localhost", 0)
            // resolves the name, takes the first address DNS returns and listens on port 3358.
            if (_ipAddress != null && _ipAddress.Length > 0)
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(_ipAddress);
                IPAddress ipAddress = hostEntry.AddressList[0];
                listener.EndPoint = new IPEndPoint(ipAddress, _port == 0 ? Constants.DefaultPort : _port);
            }
            listener.Listen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(int _connexionId, NetworkMessage _message)
        {
            // Quietly drops the message when the listener is closed, instead of throwing.
            if (listener.State != NetworkListenerState.Closed)
                listener.Send(_connexionId, _message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkDialog OpenDialog(int _connectionId, int _dialogType)
        {
            // Throws DispatcherException when the connection id is unknown or the connection is
            // closed, before any existing dialog is touched.
            NetworkConnection connection = listener.ConnectionById(_connectionId);
            if (connection == null)
                throw new DispatcherException(string.Format(Messages.Dispatcher.DispatcherDialogOnUnknownConnection, _connectionId));
            if (connection.State == NetworkConnectionState.Closed)
                throw new DispatcherException(string.Format(Messages.Dispatcher.DispatcherDialogOnClosedConnection, _connectionId));

            // Keeps at most one begun dialog per connection by aborting the current one before its
            // replacement is created.
            NetworkDialog openedDialog = dialogs.Find(d => d.ConnectionId.Equals(_connectionId) && d.State == NetworkDialogState.Begun);
            if (openedDialog != null)
                openedDialog.Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherNewDialogOpened, openedDialog.ConnectionId)), true);
            // CreateDialog may return no dialog, which the begin reply reports to the peer as a
            // refusal.
            NetworkDialog dialog = CreateDialog(_connectionId, _dialogType);
            return dialog == null ? null : OpenDialog(dialog);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkDialog OpenDialog(NetworkDialog _dialog)
        {
            // Adds the dialog to the list before calling Begin, so the dialog is already
            // registered when Begin runs. This overload does no connection check and does not
            // abort an existing dialog.
            dialogs.Add(_dialog);
            _dialog.Begin();
            return _dialog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseDialog(int _connectionId)
        {
            // Does nothing when the connection has no begun dialog.
            NetworkDialog dialog = dialogs.Find(d => d.ConnectionId.Equals(_connectionId) && d.State == NetworkDialogState.Begun);
            if (dialog != null)
                dialog.Abort(new DispatcherException(Messages.Dispatcher.NetworkDialogAbortForConnectionClose), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Close()
        {
            // The listener is closed before the begun dialogs are aborted, and the whole list,
            // closed dialogs included, is cleared afterwards.
            listener.Close();
            foreach (NetworkDialog dialog in dialogs)
            {
                if (dialog.State == NetworkDialogState.Begun)
                    dialog.Abort(new DispatcherException(Messages.Dispatcher.NetworkDialogAbortForConnectionClose), true);
            }
            dialogs.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkDialog OpenedDialogByConnectionId(int _connectionId)
        {
            // List.Find returns the earliest matching dialog in list order, or null when none is
            // begun on that connection.
            return dialogs.Find(d => d.ConnectionId.Equals(_connectionId) && d.State == NetworkDialogState.Begun);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEvents()
        {
            // Processes pending listener work on the calling thread; the client's blocking calls
            // below rely on the same pump.
            listener.DoEvents();
        }

        public List<NetworkDialog> Dialogs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return dialogs; }
        }

        public bool FreeClosedDialogs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return freeClosedDialogs; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { freeClosedDialogs = value; }
        }

        public NetworkListenerState State
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return listener.State; }
        }

        public Exception CrashException
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return listener.CrashException; }
        }

        public NetworkListener Listener
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return listener; }
        }

        public event NetworkReceptionEventHandler DataReceived;
        
        public event NetworkListenerStateChangedEventHandler ListenerStateChanged;
        
        public event NetworkConnectionOpenedEventHandler ConnectionOpened;

        public event NetworkConnectionClosedEventHandler ConnectionClosed;

        public event NetworkEmissionEventHandler DataSended;

        public event NetworkConnectionStateChangedEventHandler ConnectionStateChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_ListenerStateChanged(object sender, NetworkListenerEventArgs e)
        {
            // The forwarding handlers in this group re-raise listener events with this dispatcher
            // as the sender.
            if (ListenerStateChanged != null)
                ListenerStateChanged(this, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_ConnectionOpened(object sender, NetworkConnectionOpenedEventArgs e)
        {
            if (ConnectionOpened != null)
                ConnectionOpened(this, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_ConnectionClosed(object sender, NetworkConnectionEventArgs e)
        {
            // A closing connection aborts its begun dialog before outside subscribers are told,
            // which also lets a client waiting in a DoEvents loop return.
            NetworkDialog openedDialog = OpenedDialogByConnectionId(e.Connection.Id);
            if (openedDialog != null)
                openedDialog.Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherConnectionClosed, e.Connection.Id)), true);
            if (ConnectionClosed != null)
                ConnectionClosed(this, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_DataSended(object sender, NetworkDataSendedEventArgs e)
        {
            if (DataSended != null)
                DataSended(this, e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void listener_ConnectionStateChanged(object sender, NetworkConnectionEventArgs e)
        {
            if (ConnectionStateChanged != null)
                ConnectionStateChanged(this, e);
        }

        #region IDisposable Membres

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Dispose does the same work as Close.
            Close();
        }

        #endregion
    }

    


    /// <summary>
    /// Client side of the dispatcher: connects to servers and runs request dialogs that it opens
    /// itself.
    /// </summary>
    public class NetworkClientDispatcher : NetworkDispatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkClientDispatcher()
        {
            // The listener must exist before the handlers are attached, and every listener event
            // is routed through the base class handlers.
            listener = new NetworkClientListener();

            listener.DataReceived += new NetworkReceptionEventHandler(listener_DataReceived);
            listener.ConnectionOpened += new NetworkConnectionOpenedEventHandler(listener_ConnectionOpened);
            listener.ConnectionClosed += new NetworkConnectionClosedEventHandler(listener_ConnectionClosed);
            listener.ListenerStateChanged += new NetworkListenerStateChangedEventHandler(listener_ListenerStateChanged);
            listener.ConnectionStateChanged += new NetworkConnectionStateChangedEventHandler(listener_ConnectionStateChanged);
            listener.DataSended += new NetworkEmissionEventHandler(listener_DataSended);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override NetworkDialog CreateDialog(int _connectionId, int _dialogType)
        {
            // Returns no dialog for any dialog type, whatever connection asks.
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Connect(string _ipAddress, int _port)
        {
            // Returns the new connection's id, which the calls below take as their connection
            // argument.
            return ClientListener.Connect(_ipAddress, _port).Id;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object CallServerMethod(int _connectionId, int _objectId, MethodInfo _methodInfo, object[] _parametersValues)
        {
            return RunDialog(new NetworkClientMethodCallDialog(this, _connectionId, _objectId, _methodInfo, _parametersValues));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object InstanciateServerObject(int _connectionId, string _typeName, Type[] _argsType, object[] _argsValues)
        {
            // Works like CallServerMethod, but the dialog carries a type name and constructor
            // argument types and values instead of an object id and method.
            return RunDialog(new NetworkClientObjectInstanciationDialog(this, _connectionId, _typeName, _argsType, _argsValues));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object ReleaseServerObject(int _connectionId, int _objectId)
        {
            return RunDialog(new NetworkClientObjectReleaseDialog(this, _connectionId, _objectId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object SetServerProperty(int _connectionId, int _objectId, NetworkMessagePropertyHeader _propertyHeader, object _value)
        {
            _propertyHeader.ObjectId = _objectId;
            return RunDialog(new NetworkClientPropertySetDialog(this, _connectionId, _propertyHeader, _value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetServerProperty(int _connectionId, int _objectId, NetworkMessagePropertyHeader _propertyHeader)
        {
            _propertyHeader.ObjectId = _objectId;
            return RunDialog(new NetworkClientPropertyGetDialog(this, _connectionId, _propertyHeader));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private object RunDialog(NetworkClientDialog _dialog)
        {
            // Blocks the calling thread and pumps the listener until the dialog ends or is
            // aborted, for example by a reply, an error value or a closed connection. It then
            // returns whatever the dialog holds as its Result.
            OpenDialog(_dialog);
            while (_dialog.State == NetworkDialogState.Begun)
            {
                listener.DoEvents();
            }
            return _dialog.Result;
        }

        public NetworkClientListener ClientListener
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return listener as NetworkClientListener; }
        }
    }

}
