/*
 * Runs a TCP server that accepts clients on a dedicated foreground thread, wraps each accepted
 * socket in a NetworkConnection with an Id, and lets subclasses and event handlers accept or
 * reject each new client. Listen starts the thread and busy-waits until the state reaches
 * Listening, a crash is recorded, or ten seconds pass. The thread then polls every connection
 * until Close sets closingNeeded, and its finally block tears everything down and resets that
 * flag. Connection events are logged to an optional event log and passed on to the listener's own
 * events. Closed connections are remembered by Id so they are handled once, and their uploaded
 * files can be deleted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Quatevia.Tools;

namespace Quatevia.Network
{
    #region Classes
    /// <summary>
    /// This class represent all listener object that accept and managed connections
    /// </summary>
    public abstract class NetworkListener : IDisposable
    {
        #region Fields
        /// <summary>
        /// The counter used to generate a unique Id to any NetworkConnection object
        /// </summary>
        protected int connectionCounter;
        /// <summary>
        /// The list of all connections
        /// </summary>
        protected List<NetworkConnection> connections;
        /// <summary>
        /// The Socket used as a listener
        /// </summary>
        protected Socket listener = null;
        /// <summary>
        /// The IPEndPoint used when binding a listen Socket object
        /// </summary>
        protected IPEndPoint endPoint;
        /// <summary>
        /// The current state of the listener
        /// </summary>
        protected NetworkListenerState state;
        /// <summary>
        /// A bool value that indicates if is needed to close all connections and after that close the listener itself
        /// </summary>
        protected bool closingNeeded;
        /// <summary>
        /// The thread used for manage all operations of new coming connections
        /// </summary>
        protected Thread listeningThread = null;
        /// <summary>
        /// True, in order to delete all received files transfered to a connected client
        /// </summary>
        private bool deleteUploadedFiles;
        /// <summary>
        /// The monitor object that track all network trafic
        /// </summary>
        private NetworkEventLog eventLog;
        /// <summary>
        /// The list that contains all connection id that are in process of closing
        /// </summary>
        private List<int> closingPendings;
        /// <summary>
        /// Contains an eventual exception that's crashed the internal listen thread
        /// </summary>
        protected Exception crashException;

        #region Public events
        /// <summary>
        /// Backing delegates for the public events below; their add and remove accessors swap these
        /// fields with a compare-exchange retry loop, and raisers test them for null before
        /// invoking.
        /// </summary>
        private NetworkReceptionEventHandler dataReceived;
        private NetworkEmissionEventHandler dataSended;
        private NetworkConnectionStateChangedEventHandler connectionStateChanged;
        private NetworkListenerStateChangedEventHandler listenerStateChanged;
        private NetworkConnectionOpenedEventHandler connectionOpened;
        private NetworkConnectionClosedEventHandler connectionClosed;
        #endregion
        #endregion

        #region Private methods
        /// <summary>
        /// Close all opened connections, then the listener itself, and at the end free the listener object
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DeActivate()
        {
            //If we are in a state that is different of close then
            //Close all connections and close the listen object
            if (State != NetworkListenerState.Closed)
            {
                // An empty list skips the copy and clear; only the listener socket is then
                // released.
                if (Connections.Count > 0)
                {
                    // Works on a copy because CloseConnection raises Closed handlers that may
                    // touch the live Connections list while it is being walked.
                    List<NetworkConnection> _toList = Connections.GetRange(0, Connections.Count);
                    // The index only advances when a close throws, so successfully closed entries
                    // are removed from the front and failed ones are stepped over. With three
                    // entries where the second throws, the first is closed and removed, the
                    // failing one stays at index 0 and the index moves to 1, then the third is
                    // closed and removed, leaving a count of 1, which ends the loop.
                    int _index = 0;
                    while (_toList.Count > _index)
                    {
                        // Exceptions from closing are swallowed so one broken connection cannot
                        // stop the rest from being closed.
                        try 
                        {
                            CloseConnection(_toList[_index]);
                            _toList.RemoveAt(_index);
                        }
                        catch { _index++; }
                    }
                    // Every connection is dropped from the live list, including any whose close
                    // threw, so none survive deactivation.
                    _toList.Clear();
                    Connections.Clear();
                }
                //If we have an active listener
                if (listener != null)
                {
                    // Closing the listening socket completes any pending BeginAccept, which then
                    // reaches AcceptCallback; nulling it lets a later Activate create a fresh
                    // socket.
                    listener.Close();
                    listener = null;
                }
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Virtual method that opens and binds the listener socket
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Activate() { }
        /// <summary>
        /// Method that manage all internal operations of the listener
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void InternalListen() { }
        /// <summary>
        /// Method used to check all pendings conditions and eventually trigger the disconenct event for specific connections
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void InternalDisconnect() { }
        /// <summary>
        /// Accept New Connection Method
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        /// <param name="ar">The async result</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AcceptCallback(IAsyncResult ar)
        {
            //Try to accept the new connection and triger the Connecting event
            if (State == NetworkListenerState.Listening)
            {
                // The listening socket travels as the async state, so the same socket is used to
                // end this accept and to start the next one.
                Socket socket = (Socket)ar.AsyncState;
                // The check above means accepts completing after the state left Listening are
                // neither ended nor re-armed, which stops the accept chain.
                Socket socketClient = socket.EndAccept(ar);
                // Registers the client with a new Id and subscribes to its events before the
                // accept decision, so even a rejected client briefly appears in Connections.
                NetworkConnection _newConnection = FindOrAddConnection(socketClient);
                // Subclass rules and ConnectionOpened handlers decide here; true sends an
                // authorization message, false sends an abort message carrying the reason, then
                // closes and unlists the connection.
                if (ListenerConnectionOpened(_newConnection))
                {
                    //Authorize connection
                    _newConnection.Send(new NetworkMessageConnectionAutorization());
                }
                else
                {
                    //Free the connection
                    _newConnection.Send(new NetworkPacket(new NetworkMessageConnectionAbort((new NetworkException(string.Format("Connection with a client {0} denied", _newConnection.RemoteIPAdress))))));
                    // The close runs before removal, so connection_Closed still finds the
                    // connection in the list and raises ConnectionClosed for the rejected client.
                    CloseConnection(_newConnection);
                    Connections.Remove(_newConnection);
                }
                // Re-arms the accept for the next client only after this one is fully handled, so
                // clients are accepted one at a time in this callback.
                socket.BeginAccept(new AsyncCallback(AcceptCallback), socket);
            }
        }
        /// <summary>
        /// Find a connection with the same socket object or create a new connection object using a new socket
        /// <br>state -> ioController.</br>
        /// <br>Networkless -> NO</br>
        /// </summary>
        /// <param name="cnxSocket">The socket of the connection</param>
        /// <returns>A new connection if socket don't exist, or the existence object if already exist</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected NetworkConnection FindOrAddConnection(Socket cnxSocket)
        {
            //Check if a connection already exist and return it
            foreach (NetworkConnection _connectionCheck in Connections)
                if (_connectionCheck.Socket == cnxSocket)
                    return _connectionCheck;

            //Set new socket buffer
            cnxSocket.ReceiveBufferSize = Constants.ReceptionBufferSize;

            //Create new connection
            int _connectionId = connectionCounter++;
            // Ids come from a post-incremented counter that starts at 1, so the first client gets
            // Id 1, the next 2, and an Id is never reused while the listener lives.
            NetworkConnection newConnection = new NetworkConnection(_connectionId,cnxSocket);
            Connections.Add(newConnection);
            //Attach events to the new connection
            newConnection.DataReceived += new NetworkReceptionEventHandler(connection_DataReceived);
            // These four handlers are how a connection's traffic and lifecycle reach the
            // listener's logging and public events; AddFailedConnection does not attach them.
            newConnection.DataSended += new NetworkEmissionEventHandler(connection_DataSended);
            // State changes are passed through unlogged, with the listener replacing the
            // connection as sender.
            newConnection.StateChanged += new NetworkConnectionStateChangedEventHandler(connection_StateChanged);
            // Without this handler, uploaded-file cleanup, closing-pending tracking and the
            // ConnectionClosed event would never run for this connection.
            newConnection.Closed += new NetworkConnectionClosedEventHandler(connection_Closed);
            //Return the new connection
            return newConnection;
        }

        /// <summary>
        /// Forwards a connection's state change to ConnectionStateChanged subscribers with the
        /// listener as sender and the original arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void connection_StateChanged(object sender, NetworkConnectionEventArgs e)
        {
            // The field is null when nobody subscribed, so the check avoids a null delegate call.
            if (connectionStateChanged != null) { connectionStateChanged(this, e); }
        }
        /// <summary>
        /// Logs each sent payload against the remote address, then forwards the event to DataSended
        /// subscribers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void connection_DataSended(object sender, NetworkDataSendedEventArgs e)
        {
            // The log call is a no-op when no EventLog is set, so forwarding does not depend on
            // logging.
            AddEventToLog(new NetworkEvent(NetworkEventType.DataSent, e.Connection.RemoteIPAdress, e.SendedData, string.Empty));
                    
            // Subscribers receive the connection's own event arguments, only with the listener as
            // sender.
            if (dataSended != null) { dataSended(this, e); }
        }
        /// <summary>
        /// Handles a connection's Closed event at most once per Id: it records the Id, optionally
        /// deletes uploaded files, then raises ConnectionClosed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void connection_Closed(object sender, NetworkConnectionEventArgs e)
        {
            // A repeated Closed event for the same Id is ignored; Ids stay in closingPendings, and
            // CloseConnection also skips them.
            if (closingPendings.IndexOf(e.Connection.Id) < 0)
            {
                // Added before the cleanup so a re-entrant Closed raised during file deletion or
                // the ConnectionClosed event is ignored.
                closingPendings.Add(e.Connection.Id);

                //Elimina eventuali file ricevuti da trasferimenti remoti
                if (deleteUploadedFiles)
                    foreach (string fileRemoved in e.Connection.UploadedFiles)
                    {
                        // Each file is handled in its own try, so one that is locked or missing
                        // does not stop deletion of the others.
                        try
                        {
                            // Both the file and its directory are removed only if the file still
                            // exists.
                            if (File.Exists(fileRemoved))
                            {
                                File.Delete(fileRemoved);
                                // Directory.Delete without the recursive flag throws when the
                                // folder still holds other entries; the empty catch swallows that
                                // and leaves the folder in place.
                                Directory.Delete(Path.GetDirectoryName(fileRemoved));
                            }
                        }
                        catch { }
                    }
                
                // Only connections still listed raise ConnectionClosed, so a connection already
                // unlisted by other code is cleaned up silently.
                if (Connections.IndexOf(e.Connection) >= 0)
                    ListenerConnectionClosed(e.Connection);
            }
        }
        /// <summary>
        /// Logs each received payload against the remote address, then forwards the event to
        /// DataReceived subscribers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void connection_DataReceived(object sender, NetworkDataReceivedEventArgs e)
        {
            // Logging happens before subscribers run, so the log records the reception even if a
            // handler throws.
            AddEventToLog(new NetworkEvent(NetworkEventType.DataReceived, e.Connection.RemoteIPAdress, e.ReceivedData, string.Empty));
            // Receives the connection's event arguments unchanged, with the listener as sender.
            if (dataReceived != null) { dataReceived(this, e); }
        }
        /// <summary>
        /// Add a failed connection
        /// </summary>
        /// <param name="_address">The address of the connection opend</param>
        /// <param name="_exception">The exception raised</param>
        /// <returns>The failed NetworkConnection object</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected NetworkConnection AddFailedConnection(string _address, Exception _exception)
        {
            // Uses the same Id counter as accepted connections, so failed records and real
            // connections never share an Id.
            int _connectionId = connectionCounter++;
            // The record stores the address and the failure; no socket is passed and no event
            // handlers are attached, so it never raises data or close events here.
            NetworkConnection _connection = new NetworkConnection(_connectionId, _address, _exception);
            // Listed with the other connections, so ConnectionById, ConnectionByAddress and
            // HasOpenedConnections also see it.
            Connections.Add(_connection);
            return _connection;
        }
        /// <summary>
        /// Method used to trigger the listener state change
        /// </summary>
        /// <param name="_state">The new network listener state</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ListenerStateChange(NetworkListenerState _state)
        {
            // Overridable hook; the base version just applies the change through
            // DoListenerStateChange.
            DoListenerStateChange(_state);
        }
        /// <summary>
        /// Method used to trigger the listener state change
        /// </summary>
        /// <param name="_state">The new network listener state</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DoListenerStateChange(NetworkListenerState _state)
        {
            // A repeated state is ignored, so ListenerStateChanged fires only on real transitions
            // and nothing is logged twice.
            if (state != _state)
            {
                // Logging errors are swallowed so a failing event log cannot block the state
                // change.
                try
                {
                    // Only Listening and Closed are logged; Connecting and Closing change state
                    // silently.
                    if (_state == NetworkListenerState.Listening)
                    {
                        // The endpoint text is included only when an EndPoint was set; with none,
                        // the subclass binds its own default, which is not shown in the log.
                        AddEventToLog(new NetworkEvent(NetworkEventType.ListenerOpened, "", EndPoint == null ? "" : "EndPoint:" + EndPoint.ToString(), string.Empty));
                    }
                    else if (_state == NetworkListenerState.Closed)
                    {
                        AddEventToLog(new NetworkEvent(NetworkEventType.ListenerClosed, string.Empty, string.Empty, string.Empty));
                    }
                }
                catch { }
                
                // The field is set before the event fires, so handlers reading State see the new
                // value; Listen's busy-wait also polls this field from another thread.
                state = _state;
                // Handlers get the listener itself in the arguments instead of the state value, so
                // they read State to learn the new state.
                if (listenerStateChanged != null)
                    listenerStateChanged(this, new NetworkListenerEventArgs(this));
            }
        }
        /// <summary>
        /// Abstract method used to alert that a connection is closed
        /// </summary>
        /// <param name="_connection">The NetworkConnectionObject associated with the client</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ListenerConnectionClosed(NetworkConnection _connection)
        {
            // Overridable hook for connection closure; the base version raises ConnectionClosed
            // and logs through DoListenerConnectionClosed.
            DoListenerConnectionClosed(_connection);
        }
        /// <summary>
        /// Abstract method used to alert that a connection is closed
        /// </summary>
        /// <param name="_connection">The NetworkConnectionObject associated with the client</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DoListenerConnectionClosed(NetworkConnection _connection)
        {
            // The event is raised before the closure is logged, so a throwing handler skips the
            // log entry.
            if (connectionClosed != null)
                connectionClosed(this, new NetworkConnectionEventArgs(_connection));

            // The log entry carries the connection Id in the form "Id:" followed by the number.
            AddEventToLog(new NetworkEvent(NetworkEventType.ConnectionClosed, _connection.RemoteIPAdress, "Id:" + _connection.Id, string.Empty));
        }
        /// <summary>
        /// Abstract method used to alert that a new connection is coming
        /// </summary>
        /// <param name="_connection">The NetworkConnectionObject associated with the client</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool ListenerConnectionOpened(NetworkConnection _connection)
        {
            // The base listener accepts every client unless a ConnectionOpened handler overrules;
            // NetworkServerListener seeds this value from its allow-list instead.
            bool _acceptConnection = true;
            // The decision is passed by reference so handlers can change it and the result flows
            // back to AcceptCallback.
            DoListenerConnectionOpened(_connection, ref _acceptConnection);
            // True makes AcceptCallback send the authorization message; false makes it send an
            // abort, close and unlist the connection.
            return _acceptConnection;
        }
        /// <summary>
        /// Abstract method used to alert that a new connection is coming
        /// </summary>
        /// <param name="_connection">The NetworkConnectionObject associated with the client</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DoListenerConnectionOpened(NetworkConnection _connection, ref bool _acceptConnection)
        {
            // With no subscribers the seeded decision stands unchanged.
            if (connectionOpened != null)
            {
                // Handlers see the current decision in the arguments and may overwrite it; with
                // several handlers sharing one arguments object, the last writer wins.
                NetworkConnectionOpenedEventArgs _args = new NetworkConnectionOpenedEventArgs(_connection, _acceptConnection);
                connectionOpened(this, _args);
                // Copies the handlers' final verdict back into the caller's variable.
                _acceptConnection = _args.AcceptConnection;
            }

            // Logs the outcome either way, so accepted and rejected attempts both leave a trace
            // with the remote address.
            if (_acceptConnection)
                AddEventToLog(new NetworkEvent(NetworkEventType.ConnectionOpened, _connection.RemoteIPAdress, "Id:" + _connection.Id, string.Empty));
            else
                AddEventToLog(new NetworkEvent(NetworkEventType.ConnectionRejected, _connection.RemoteIPAdress, 
                    _connection.RemoteIPAdress + " is not authorizated", string.Empty));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The public method that allow the user to open and activate the listener
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Listen()
        {
            // A second call while a thread exists does nothing; Close resets the thread field to
            // null, so Listen can be called again afterwards.
            if (listeningThread == null)
            {
                //Activate the internal listen process
                closingNeeded = false;
                // The thread runs InternalListen for the listener's whole life; being a foreground
                // thread, it keeps the process alive until Close ends or aborts it.
                listeningThread = new Thread(new ThreadStart(InternalListen));
                listeningThread.Name = "NetworkListening";
                listeningThread.Priority = ThreadPriority.Normal;
                listeningThread.IsBackground = false;

                //Start the internal listen process
                listeningThread.Start();

                //The timeout value that's split wait time in parts
                long _timeOut = Constants.ListeningTimeOut * TimeSpan.TicksPerSecond;
                // Wall-clock DateTime.Now is used, so a clock change during the wait shortens or
                // lengthens the limit.
                DateTime _start = DateTime.Now;
                // Kept apart from the loop flag so the timeout can be told apart from a success or
                // crash after the loop ends.
                bool _timeOutExpired = false;
                
                //Wait until listener object changed state or the listen has crashed
                bool _retryLoop;
                // Busy-waits without sleeping; it exits on Listening, on timeout, or as soon as
                // the listen thread records a crash.
                do
                {
                    // InternalListen sets Listening before it calls Socket.Listen, so Listen can
                    // return a moment before the socket accepts clients.
                    if (State == NetworkListenerState.Listening)
                        break;

                    // Elapsed ticks are compared with the limit; after 10 seconds this turns true
                    // and the loop ends.
                    _retryLoop = DateTime.Now.Ticks - _start.Ticks > _timeOut;
                    _timeOutExpired = _retryLoop;
                }
                while (!_retryLoop && crashException == null);
                // Sleeps one millisecond before checking the outcome.
                DoEvents();

                //Check for any internal crash; the ended thread is dropped so a later Listen can retry
                if (crashException != null)
                {
                    listeningThread = null;
                    throw crashException;
                }

                //Check if the connection fail with timeout exception
                if (_timeOutExpired)
                {
                    // The timed-out listener is shut down before the exception is thrown, so a
                    // later Listen starts from a fresh thread.
                    Close();
                    throw new NetworkException("Timeout expired special thank to how Windows Mobile works");
                }
            }
        }
        /// <summary>
        /// Send a serializable object using a connection identified by a Id
        /// </summary>
        /// <param name="_connectionId">Connection Id</param>
        /// <param name="_dataToSend">The object to send serialized in binary format</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Send(int _connectionId, ISerializable _dataToSend)
        {
            // Only the Closed state blocks sending; Connecting, Listening and Closing let the
            // lookup and send go ahead.
            if (state == NetworkListenerState.Closed)
                throw new NetworkException("The listen is closed, firstly reopen it in order to send data");

            // The Id is looked up in the live Connections list; rejected clients have already been
            // removed from it, so their Ids are not found.
            NetworkConnection _connection = ConnectionById(_connectionId);
            if (_connection == null)
                throw new NetworkException(string.Format("A Connection with the Id {0} cannot be found", _connectionId));

            // The connection serializes and sends the object; its DataSended event then reaches
            // the listener's logging and DataSended subscribers.
            _connection.Send(_dataToSend);
        }
        /// <summary>
        /// Method used to close the whole connection
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Close()
        {
            // Calling Close on an already closed listener returns at once with no events.
            if (State == NetworkListenerState.Closed)
                return true;

            //Close all connections
            this.ListenerStateChange(NetworkListenerState.Closing);
            // Walks the live list; connections whose Closed event already ran are skipped inside
            // CloseConnection by the closing-pending check.
            foreach (NetworkConnection _connection in Connections)
                if (_connection.State != NetworkConnectionState.Closed)
                    CloseConnection(_connection);
            
            //Activate the internal closing and wait for eight to cleanup
            closingNeeded = true;
            // Up to 500 rounds of a 10 ms sleep plus a short spin, so the wait for the listen
            // thread lasts about five seconds at most.
            int _timeOut = 500;
            // InternalListen's finally block resets closingNeeded to false after tearing down,
            // which ends this wait early.
            while (closingNeeded && _timeOut > 0)
            {
                // Sleeping gives the listen thread time to leave its poll loop and run its finally
                // block.
                Thread.Sleep(10);
                Thread.SpinWait(10);
                _timeOut--;
            }
            // Reset here too so a listen thread that never got the signal does not see a stale
            // request after a restart.
            closingNeeded = false;
            // A listen thread still running after the wait is aborted; Thread.Abort raises
            // ThreadAbortException on that thread, so its finally block still runs DeActivate.
            if (listeningThread != null && listeningThread.IsAlive)
                listeningThread.Abort();
            // Clearing the field lets a later Listen start a new thread.
            listeningThread = null;
            // The result is always true; callers cannot learn from it whether the thread stopped
            // on its own or was aborted.
            return true;
        }
        /// <summary>
        /// Generic method used to add an event to the monitor object
        /// </summary>
        /// <param name="_event"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEventToLog(NetworkEvent _event)
        {
            // Both a missing log and a null event are ignored without error, so every caller can
            // log without checking EventLog first.
            if (eventLog != null && _event != null)
                eventLog.AddEvent(_event);
        }
        /// <summary>
        /// Close a specific connection identified by the Id
        /// </summary>
        /// <param name="_connectionId">The Id of the connection to close</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseConnection(int _connectionId)
        {
            // An unknown Id is ignored rather than reported.
            NetworkConnection _connection = ConnectionById(_connectionId);
            // Delegates to the object overload, which applies the closing-pending check.
            if (_connection != null)
                CloseConnection(_connection);
        }
        /// <summary>
        /// Close a specific connection
        /// </summary>
        /// <param name="_connection">The NetworkConnection object associated with the connection</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseConnection(NetworkConnection _connection)
        {
            // A connection whose Closed event was already handled is never closed a second time;
            // null is ignored.
            if (_connection != null && closingPendings.IndexOf(_connection.Id) < 0)
                _connection.Close();
        }
        /// <summary>
        /// Method used to exec event and wait for it for one millisecond
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEvents()
        {
            // Only sleeps the calling thread one millisecond; it pumps no message queue and runs
            // no events.
            Thread.Sleep(1);
        }
        /// <summary>
        /// Method that finds and returns a connection given as parameter its Id
        /// </summary>
        /// <param name="_connectionId">The Id of the connection to find</param>
        /// <returns>The NetworkConnection object associated with the connection or null</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection ConnectionById(int _connectionId)
        {
            // List.Find returns the first connection with a matching Id, or null when none
            // matches.
            return Connections.Find(delegate(NetworkConnection c) { return c.Id.Equals(_connectionId); });
        }
        /// <summary>
        /// Method that finds and returns a connection given as parameter its IP Address
        /// </summary>
        /// <param name="_address">The Ip address of the connection to find</param>
        /// <returns>The NetworkConnection object associated with the connection or null</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection ConnectionByAddress(string _address)
        {
            // An exact, case-sensitive string comparison, so the address must be written exactly
            // as the connection stores it; the first match wins.
            return Connections.Find(delegate(NetworkConnection c) { return c.RemoteIPAdress.Equals(_address); });
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Get the current status of the listener
        /// </summary>
        public NetworkListenerState State
        {
            // Reads the field that DoListenerStateChange writes, so other threads see state
            // changes through this property.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return state; }
        }
        /// <summary>
        /// Get and Set the IPEndPoint object used and needed to be used in order to open the connection before invoking the listen method
        /// </summary>
        public IPEndPoint EndPoint
        {
            // Returns whatever was last assigned, which may be null before any assignment.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return endPoint; }
            // Setting the endpoint first deactivates the listener, closing every connection and
            // the listening socket, even when the new value is the same.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { DeActivate(); endPoint = value; }
        }
        /// <summary>
        /// Get the list of all connections
        /// </summary>
        public List<NetworkConnection> Connections
        {
            // Returns the live list, not a copy; the listen thread, accept callbacks and callers
            // all read and change it without a lock.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return connections; }
        }
        /// <summary>
        /// Get and set if the files uploaded by a connection are deleted when it closes
        /// </summary>
        public bool DeleteUploadedFiles
        {
            // Defaults to true through the base constructor.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return deleteUploadedFiles; }
            // Read in connection_Closed at close time, so a change affects every connection that
            // closes afterwards.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { deleteUploadedFiles = value; }
        }
        /// <summary>
        /// Get and set the monitor object that rappresent the events log of the network communications
        /// </summary>
        public NetworkEventLog EventLog
        {
            // Null by default, which turns all logging into a no-op.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return eventLog; }
            // Can be swapped at any time; each event goes to whatever log is set at the moment it
            // is added.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { eventLog = value; }
        }

        /// <summary>
        /// Get the exception reised by the internal listen process
        /// </summary>
        public Exception CrashException
        {
            // Holds the exception that ended the listen thread; InternalListen resets it to null
            // at each start.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return crashException; }
        }
        /// <summary>
        /// Property used to check if are open connections
        /// </summary>
        public bool HasOpenedConnections
        {
            // True when at least one listed connection is not Closed; failed records also count if
            // their state is not Closed.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Connections.Find(delegate(NetworkConnection c) { return c.State != NetworkConnectionState.Closed; }) != null; }
        }
        #endregion

        #region Public events
        /// <summary>
        /// Event triggered at each received data from all connections to this listener
        /// </summary>
        public event NetworkReceptionEventHandler DataReceived
        {
            // Subscribes without a lock: the handler is combined onto a snapshot and written back
            // only if the field is unchanged, otherwise the loop retries with the value another
            // thread stored.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current delegate chain, refreshed by each failed
                // compare-exchange.
                NetworkReceptionEventHandler handler = dataReceived;
                NetworkReceptionEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Delegate.Combine builds a new chain, so the stored delegate is never changed
                    // in place.
                    NetworkReceptionEventHandler newValue = (NetworkReceptionEventHandler) System.Delegate.Combine(originalValue, value);
                    // CompareExchange returns the value it found; the loop ends when that equals
                    // the snapshot, meaning the write happened.
                    handler = System.Threading.Interlocked.CompareExchange(ref dataReceived, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Unsubscribes with the same retry loop; removing a handler that was never added
            // leaves the chain unchanged.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                NetworkReceptionEventHandler handler = dataReceived;
                NetworkReceptionEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Delegate.Remove drops the last occurrence of the handler and yields null
                    // when the chain becomes empty.
                    NetworkReceptionEventHandler newValue = (NetworkReceptionEventHandler) System.Delegate.Remove(originalValue, value);
                    // A concurrent add or remove changes the field, making the exchange fail and
                    // forcing a retry on the fresh value.
                    handler = System.Threading.Interlocked.CompareExchange(ref dataReceived, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        /// <summary>
        /// Event triggered at each sended data from all connections to this listener
        /// </summary>
        public event NetworkEmissionEventHandler DataSended
        {
            // Lock-free subscribe, the same compare-exchange retry as DataReceived.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current chain.
                NetworkEmissionEventHandler handler = dataSended;
                NetworkEmissionEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Builds a new combined chain from the snapshot.
                    NetworkEmissionEventHandler newValue = (NetworkEmissionEventHandler) System.Delegate.Combine(originalValue, value);
                    // Succeeds only if no other thread changed the field meanwhile.
                    handler = System.Threading.Interlocked.CompareExchange(ref dataSended, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Lock-free unsubscribe with the same retry.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Snapshot of the current chain.
                NetworkEmissionEventHandler handler = dataSended;
                NetworkEmissionEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Yields null once the last handler is removed.
                    NetworkEmissionEventHandler newValue = (NetworkEmissionEventHandler) System.Delegate.Remove(originalValue, value);
                    // Retried until the field still holds the snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref dataSended, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        /// <summary>
        /// Event triggered when the state of a connection is changed
        /// </summary>
        public event NetworkConnectionStateChangedEventHandler ConnectionStateChanged
        {
            // Lock-free subscribe, the same pattern as the events above.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current chain.
                NetworkConnectionStateChangedEventHandler handler = connectionStateChanged;
                NetworkConnectionStateChangedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Builds a new combined chain from the snapshot.
                    NetworkConnectionStateChangedEventHandler newValue = (NetworkConnectionStateChangedEventHandler)System.Delegate.Combine(originalValue, value);
                    // Retried until no concurrent change intervenes.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionStateChanged, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Lock-free unsubscribe with the same retry.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Snapshot of the current chain.
                NetworkConnectionStateChangedEventHandler handler = connectionStateChanged;
                NetworkConnectionStateChangedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Yields null once the last handler is removed.
                    NetworkConnectionStateChangedEventHandler newValue = (NetworkConnectionStateChangedEventHandler)System.Delegate.Remove(originalValue, value);
                    // Retried until the field still holds the snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionStateChanged, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        /// <summary>
        /// Event triggered when the state of a listener is changed
        /// </summary>
        public event NetworkListenerStateChangedEventHandler ListenerStateChanged
        {
            // Lock-free subscribe for listener state changes.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current chain.
                NetworkListenerStateChangedEventHandler handler = listenerStateChanged;
                NetworkListenerStateChangedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Builds a new combined chain from the snapshot.
                    NetworkListenerStateChangedEventHandler newValue = (NetworkListenerStateChangedEventHandler)System.Delegate.Combine(originalValue, value);
                    // Retried until no concurrent change intervenes.
                    handler = System.Threading.Interlocked.CompareExchange(ref listenerStateChanged, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Lock-free unsubscribe with the same retry.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Snapshot of the current chain.
                NetworkListenerStateChangedEventHandler handler = listenerStateChanged;
                NetworkListenerStateChangedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Yields null once the last handler is removed.
                    NetworkListenerStateChangedEventHandler newValue = (NetworkListenerStateChangedEventHandler)System.Delegate.Remove(originalValue, value);
                    // Retried until the field still holds the snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref listenerStateChanged, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        /// <summary>
        /// Event triggered when a connection is about to open but not yet accteted
        /// </summary>
        public event NetworkConnectionOpenedEventHandler ConnectionOpened
        {
            // Lock-free subscribe; handlers added here can veto new clients through
            // AcceptConnection.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current chain.
                NetworkConnectionOpenedEventHandler handler = connectionOpened;
                NetworkConnectionOpenedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Builds a new combined chain from the snapshot.
                    NetworkConnectionOpenedEventHandler newValue = (NetworkConnectionOpenedEventHandler)System.Delegate.Combine(originalValue, value);
                    // Retried until no concurrent change intervenes.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionOpened, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Lock-free unsubscribe with the same retry.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Snapshot of the current chain.
                NetworkConnectionOpenedEventHandler handler = connectionOpened;
                NetworkConnectionOpenedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Yields null once the last handler is removed.
                    NetworkConnectionOpenedEventHandler newValue = (NetworkConnectionOpenedEventHandler)System.Delegate.Remove(originalValue, value);
                    // Retried until the field still holds the snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionOpened, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        /// <summary>
        /// Event triggered when a connection is closed
        /// </summary>
        public event NetworkConnectionClosedEventHandler ConnectionClosed
        {
            // Lock-free subscribe for closed connections.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Snapshot of the current chain.
                NetworkConnectionClosedEventHandler handler = connectionClosed;
                NetworkConnectionClosedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Builds a new combined chain from the snapshot.
                    NetworkConnectionClosedEventHandler newValue = (NetworkConnectionClosedEventHandler)System.Delegate.Combine(originalValue, value);
                    // Retried until no concurrent change intervenes.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionClosed, newValue, originalValue);
                }
                while (handler != originalValue);
            }
            // Lock-free unsubscribe with the same retry.
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Snapshot of the current chain.
                NetworkConnectionClosedEventHandler handler = connectionClosed;
                NetworkConnectionClosedEventHandler originalValue;
                do
                {
                    originalValue = handler;
                    // Yields null once the last handler is removed.
                    NetworkConnectionClosedEventHandler newValue = (NetworkConnectionClosedEventHandler)System.Delegate.Remove(originalValue, value);
                    // Retried until the field still holds the snapshot.
                    handler = System.Threading.Interlocked.CompareExchange(ref connectionClosed, newValue, originalValue);
                }
                while (handler != originalValue);
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Dispose/Free all resources used by the listener
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Disposal is just Close, so it is safe to repeat and may block for up to about five
            // seconds while the listen thread stops.
            Close();
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Sets up the empty connection and closing-pending lists and the Id counter before any
        /// thread can use them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected NetworkListener()
        {
            // Starting at 1 makes 1 the first Id handed out by FindOrAddConnection or
            // AddFailedConnection.
            this.connectionCounter = 1;
            // The list is created once and never replaced, so references returned by Connections
            // stay valid.
            this.connections = new List<NetworkConnection>();
            // Uploaded files are deleted on disconnect unless a caller turns this off.
            this.deleteUploadedFiles = true;
            // Ids added here are never removed, so a closed Id stays marked for the listener's
            // lifetime.
            closingPendings = new List<int>();
        }
        #endregion
    }
    /// <summary>
    /// The class that extend the listener class, and implement all the server side communications
    /// </summary>
    public class NetworkServerListener : NetworkListener
    {
        #region Fields
        /// <summary>
        /// List of clients authotizated
        /// </summary>
        private List<string> allowedClients;
        /// <summary>
        /// True in order to allow all client to connect to this server
        /// </summary>
        private bool allowAllClients;
        #endregion

        #region Protected Methods
        /// <summary>
        /// Opens the TCP listener socket and binds it to the end point
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Activate()
        {
            //Apro la socket per la connessione
            IPEndPoint bindEndPoint = this.endPoint == null ? new IPEndPoint(IPAddress.Any, Constants.DefaultPort) : new IPEndPoint(endPoint.Address, endPoint.Port);
            // An IPv4 TCP socket, so the endpoint's address must be IPv4; binding fails and the
            // crash reaches Listen otherwise.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding happens on the listen thread; a failure such as a port in use propagates out
            // of InternalListen and becomes the crash exception.
            listener.Bind(bindEndPoint);
        }
        /// <summary>
        /// Method that manage all internal operations of the listener
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void InternalListen()
        {
            // Cleared at the start of each run so a crash from an earlier run does not make Listen
            // throw again.
            crashException = null;
            // The outer try records any failure, including one from the teardown in the finally
            // block, as the crash exception.
            try
            {
                // The inner try ensures teardown and the Closed state happen however the listen
                // loop ends.
                try
                {
                    //Activate the listener socket
                    ListenerStateChange(NetworkListenerState.Connecting);
                    // Activate runs while the state is Connecting; if it throws, Listening is
                    // never reached and Listen's wait ends through the recorded crash.
                    Activate();
                    // Listening is set before Socket.Listen, and AcceptCallback ignores
                    // completions unless the state is Listening.
                    ListenerStateChange(NetworkListenerState.Listening);

                    //Accept incoming connections
                    listener.Listen(100);
                    // Starts the accept chain; AcceptCallback re-arms it after each client, on a
                    // thread pool thread.
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                    //In order to wait until close connection process is pending
                    while (!closingNeeded)
                    {
                        // Iterates over a copy because accept callbacks and close handlers change
                        // the live list on other threads during the poll.
                        foreach (NetworkConnection _connection in Connections.ToArray())
                            if (_connection != null)
                                _connection.Listen();
                        // Subclass hook for pending disconnects; the base version does nothing.
                        InternalDisconnect();
                        // A one millisecond pause per round keeps the poll loop from spinning the
                        // processor.
                        DoEvents();
                    }
                    // One more short pause after Close sets the flag and before teardown.
                    DoEvents();
                }
                finally
                {
                    // The state is still Closing here, so DeActivate closes the remaining
                    // connections and the socket.
                    DeActivate();
                    // Resetting the flag is the signal Close waits for to learn that teardown
                    // finished.
                    closingNeeded = false;
                    // Closed is set last; Send refuses to run once this state is reached.
                    ListenerStateChange(NetworkListenerState.Closed);
                }
                
            }
            catch (Exception e)
            {
                // The failure is stored instead of rethrown, because nothing catches it on this
                // thread; Listen reads and rethrows it on the caller's thread.
                crashException = e;
                DoEvents();
            }
        }
        /// <summary>
        /// Abstract method used to alert that a new connection is coming
        /// </summary>
        /// <param name="_connection">The NetworkConnectionObject associated with the client</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ListenerConnectionOpened(NetworkConnection _connection)
        {
            // The client's address is formatted by IPAddress.ToString and must match an
            // AllowedClients entry exactly; AllowAllClients, false by default, skips the check, so
            // an empty list rejects every client.
            bool _acceptConnection = allowAllClients || AllowedClients.IndexOf(((IPEndPoint)_connection.Socket.RemoteEndPoint).Address.ToString()) >= 0;
            // ConnectionOpened handlers see the allow-list verdict and may still overturn it
            // either way.
            DoListenerConnectionOpened(_connection, ref _acceptConnection);
            // Becomes AcceptCallback's decision to authorize or reject and close the client.
            return _acceptConnection;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Constructor 
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkServerListener() : base()
        {
            // Starts empty; callers fill this list through AllowedClients before clients connect.
            this.allowedClients = new List<string>();
            // Repeats the base constructor's start value, so Ids still begin at 1.
            this.connectionCounter = 1;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The live allow-list; entries are compared as exact address strings when each client
        /// connects.
        /// </summary>
        public List<string> AllowedClients
        {
            // Returns the list itself, so callers change it in place rather than assigning a new
            // one.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return allowedClients; }
        }
        /// <summary>
        /// When true, every client passes the allow-list check, though ConnectionOpened handlers
        /// can still reject.
        /// </summary>
        public bool AllowAllClients
        {
            // False by default, which makes the allow-list decide.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return allowAllClients; }
            // Read once per accept, so a change affects only clients accepted afterwards.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { allowAllClients = value; }
        }
        #endregion
    }
    #endregion
}
