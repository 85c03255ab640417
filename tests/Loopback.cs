using System;
using Quatevia.Network;

namespace Quatevia.Network.Tests
{
    /// <summary>
    /// A server dispatcher serving Calc to all clients on 127.0.0.1 and a listening client
    /// dispatcher; each test passes a port of its own. Dispose closes both, since the listener
    /// threads are foreground threads.
    /// </summary>
    public sealed class Loopback : IDisposable
    {
        public readonly NetworkServerDispatcher Server;
        public readonly NetworkClientDispatcher Client = new NetworkClientDispatcher();
        public readonly int Port;

        /// <summary>
        /// _server lets a test pass a dispatcher subclass; Calc is registered and Listen is called
        /// on whichever server is used.
        /// </summary>
        public Loopback(int _port, bool _allowAll = true, NetworkServerDispatcher _server = null)
        {
            Port = _port;
            Server = _server ?? new NetworkServerDispatcher();
            Server.InstanciableType.Add(typeof(Calc));
            Server.AllowAllClients = _allowAll;
            // Listen throws when the port is already taken, as ConnectionTests shows, so each test
            // needs a port of its own.
            Server.Listen("127.0.0.1", _port);
            Client.Listen();
        }

        public int Connect()
        {
            return Client.Connect("127.0.0.1", Port);
        }

        public int Create(int _connectionId)
        {
            // The cast expects an id; if the server refuses, the DispatcherException it returns
            // makes this cast throw InvalidCastException.
            return (int)Client.InstanciateServerObject(_connectionId, typeof(Calc).FullName, null, null);
        }

        public object Call(int _connectionId, int _objectId, string _method, params object[] _args)
        {
            // GetMethod finds the method by name alone, so the name must be unique on Calc, which
            // holds for each Calc method.
            return Client.CallServerMethod(_connectionId, _objectId, typeof(Calc).GetMethod(_method), _args);
        }

        public void Dispose()
        {
            Client.Close();
            Server.Close();
        }
    }

    public class Calc
    {
        public Calc() { }
        public Calc(string _name, int _total) { Name = _name; Total = _total; }
        /// <summary>
        /// Concatenating with "" turns a null argument into an empty Name.
        /// </summary>
        public Calc(object _name) { Name = "" + _name; }
        public string Name { get; set; }
        public int Total { get; set; }
        public int ReadOnly { get { return 7; } }
        public string Hello() { return "hello " + Name; }
        public int Twice(int _value) { return 2 * _value; }
        public string Describe(object _value) { return "got " + _value; }
        /// <summary>
        /// Each call adds to Total, which keeps its value, so results depend on earlier calls.
        /// </summary>
        public int Add(int _a, int _b, int _c) { Total += _a + _b + _c; return Total; }
        public string Fail(string _text) { throw new InvalidOperationException(_text); }
        public string ReadFile(System.IO.FileInfo _file) { return _file.FullName + "|" + System.IO.File.ReadAllText(_file.FullName); }
    }
}
