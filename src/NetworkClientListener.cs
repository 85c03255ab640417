/*
 * A client-side listener that loops to poll its connections and opens outgoing TCP connections,
 * waiting on each until it is authorized. InternalListen reports the Connecting, Listening and
 * Closed states in turn, with Activate before the loop and DeActivate after it. A crash there is
 * stored in crashException instead of being thrown. InternalConnect resolves the host, connects a
 * socket, registers it through FindOrAddConnection and polls it until it is authorized, fails or
 * times out; any failure becomes a failed-connection entry. Connect refuses to run while the
 * listener is Closed and rethrows the abort exception stored on the result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
namespace Quatevia.Network
{
    public class NetworkClientListener : NetworkListener
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void InternalListen()
        {
            // Cleared first so an exception from an earlier run is not reported for this one.
            crashException = null;
            try
            {
                try
                {
                    ListenerStateChange(NetworkListenerState.Connecting);
                    Activate();
                    ListenerStateChange(NetworkListenerState.Listening);
                    // closingNeeded is checked once per pass, so setting it ends the loop only
                    // after the current pass has finished.
                    while (!closingNeeded)
                    {
                        // A snapshot is taken so that connections added or removed during the
                        // Listen calls cannot break the enumeration; null entries in it are
                        // skipped.
                        NetworkConnection[] conns = Connections.ToArray();
                        foreach (NetworkConnection c in conns)
                        {
                            if (c != null)
                                c.Listen();
                        }
                        // Each pass polls every connection, then runs InternalDisconnect and
                        // DoEvents before closingNeeded is checked again.
                        InternalDisconnect();
                        DoEvents();
                    }
                }
                finally
                {
                    // This runs even when the loop throws, so the listener is deactivated and
                    // closingNeeded is reset for the next run; Closed is reported before the outer
                    // catch records the exception.
                    DeActivate();
                    closingNeeded = false;
                    ListenerStateChange(NetworkListenerState.Closed);
                }
            }
            catch (Exception e)
            {
                // The exception is kept for later inspection instead of being rethrown, and
                // DoEvents runs once more after it is recorded.
                crashException = e;
                DoEvents();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected NetworkConnection InternalConnect(string _ipAddress, int _port)
        {
            NetworkConnection result = null;
            Socket s = null;
            try
            {
                // The previous state is saved so the finally block can restore it after Connecting
                // has been reported for the length of the attempt.
                NetworkListenerState oldState = State;
                try
                {
                    ListenerStateChange(NetworkListenerState.Connecting);
                    IPHostEntry ipHostInfo = Dns.GetHostEntry(_ipAddress);
                    // The first IPv4 address is preferred; if there is none, the first address of
                    // any family is used. An empty list throws here, and the outer catch turns
                    // that into a failed connection.
                    IPAddress ip = Array.Find(ipHostInfo.AddressList, delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; });
                    if (ip == null)
                        ip = ipHostInfo.AddressList[0];
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    IPEndPoint ep = new IPEndPoint(ip, _port);

                    s.Connect(ep);

                    result = FindOrAddConnection(s);

                    // The connection is polled every 10 ms until it is authorized, disconnects or
                    // records an abort. With a ConnectionTimeOut of 5, the loop breaks once more
                    // than 5 seconds have passed, which is roughly 500 polls.
                    bool hasTimeout = false;
                    DateTime timeCon = DateTime.Now;

                    while (!result.Autorized && result.Connected && (result.AbortException == null))
                    {
                        Thread.Sleep(10);
                        hasTimeout = DateTime.Now.Subtract(timeCon).TotalSeconds > Constants.ConnectionTimeOut;
                        if (hasTimeout)
                            break;
                    }
                    // Timeout, disconnection and abort all leave the connection unauthorized. It
                    // is removed from Connections and replaced by a failed entry. An abort
                    // exception takes priority, then the timeout message, and otherwise a
                    // disconnect without a recorded reason gets the generic message.
                    if (result.AbortException != null || (!result.Autorized))
                    {
                        Connections.Remove(result);
                        if (result.AbortException != null)
                        {
                            result = AddFailedConnection(_ipAddress, result.AbortException);
                        }
                        else if (hasTimeout)
                            result = AddFailedConnection(_ipAddress, new NetworkException("Temps de transaction dépassé lors de la connexion avec l'hôte '" + _ipAddress + "'"));
                        else
                            result = AddFailedConnection(_ipAddress, new NetworkException("Erreur durant la connexion avec l'hôte '" + _ipAddress + "' - Raison inconnue"));
                        
                    }
                    
                }
                finally
                {
                    // The saved state is restored whether the attempt succeeded or not.
                    ListenerStateChange(oldState);
                }
            }
            catch (Exception e)
            {
                // DNS, socket and other exceptions from the attempt are wrapped, with the original
                // kept as the inner exception, so the caller receives a connection object instead
                // of an exception.
                result = AddFailedConnection(_ipAddress, new NetworkException("Erreur durant la connexion avec l'hôte '" + _ipAddress + "' - '" + e.Message + "'", e));
            }
            return result;

        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection Connect(string _ipAdress, int _port)
        {

            // Outgoing connections are only allowed while the listener is not Closed.
            if (state == NetworkListenerState.Closed)
                throw new NetworkException("Impossible de se connecter à un hôte distant si aucun client n'est Exécuté");

            NetworkConnection c = InternalConnect(_ipAdress, _port);
            // InternalConnect reports failures through AbortException on the returned connection;
            // here that exception is thrown to the caller.
            if (c.AbortException != null)
                throw c.AbortException;
            return c;

        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection Connect(string _ipAdress)
        {
            // Uses Constants.DefaultPort.
            return Connect(_ipAdress, Constants.DefaultPort);
        }
    }
}
