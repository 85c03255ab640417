/*
 * The library in use. "server [address] [port]" serves Greeter to every client and logs the
 * traffic to network-log.csv beside the program until its input ends; "client [address] [port]
 * words..." creates a Greeter on the server through GreeterProxy, greets with the words, sets and
 * reads back its Greeting, releases it and prints each result.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Quatevia.Network;

namespace Quatevia.Network.Example
{
    /// <summary>
    /// Server-side object whose greeting starts as "Hello" and lives per instance, so
    /// Greet("world") returns "Hello, world!" until Greeting is set.
    /// </summary>
    public class Greeter
    {
        private string greeting = "Hello";

        public string Greeting
        {
            get { return greeting; }
            set { greeting = value; }
        }

        public string Greet(string _words)
        {
            return greeting + ", " + _words + "!";
        }
    }

    public class GreeterProxy : NetworkClientProxy
    {
        /// <summary>
        /// The remote type is named by Greeter's full name, the same type that Serve adds to
        /// InstanciableType.
        /// </summary>
        public GreeterProxy(NetworkClientDispatcher _dispatcher, int _connectionId)
            : base(_dispatcher, _connectionId, typeof(Greeter).FullName, null, null)
        {
        }

        public string Greeting
        {
            // NoInlining keeps each proxy member in its own stack frame rather than folded into
            // the caller while the base class calls run.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)HandleMethodCallResult(GetCurrentProperty(), typeof(string)); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { SetCurrentProperty(value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Greet(string _words)
        {
            // Arguments go in parameter order in an object array, and the returned value is cast
            // to string.
            return (string)HandleMethodCallResult(CallCurrentMethod(new object[] { _words }), typeof(string));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any mode other than server or client prints usage and exits with code 2.
            if (args.Length == 0 || (args[0] != "server" && args[0] != "client"))
            {
                Console.Error.WriteLine("usage: Example.exe server [address] [port] | client [address] [port] words...");
                return 2;
            }
            string address = args.Length > 1 ? args[1] : "127.0.0.1";
            int port = args.Length > 2 ? int.Parse(args[2]) : Constants.DefaultPort;

            if (args[0] == "server")
            {
                Serve(address, port);
                return 0;
            }
            // Arguments from index 3 on are joined with spaces, so "good day" stays one phrase;
            // with three or fewer arguments the words are "world".
            return Call(address, port, args.Length > 3 ? string.Join(" ", args, 3, args.Length - 3) : "world");
        }

        private static void Serve(string _address, int _port)
        {
            NetworkServerDispatcher server = new NetworkServerDispatcher();
            server.InstanciableType.Add(typeof(Greeter));
            server.AllowAllClients = true;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network-log.csv");
            NetworkEventLog log = new NetworkEventLog(logPath);
            server.Listener.EventLog = log;
            // The log is flushed after each closed connection, so entries reach the file while the
            // server keeps running.
            server.ConnectionClosed += (sender, e) => log.Flush();
            server.Listen(_address, _port);
            Console.WriteLine("Serving Greeter on {0}:{1}, logging to {2}; end the input to stop.", _address, _port, logPath);

            // Typed lines are ignored; the loop only waits until ReadLine returns null at end of
            // input.
            while (Console.ReadLine() != null)
            {
            }
            server.Close();
            // A last flush after Close writes whatever the log still holds.
            log.Flush();
        }

        private static int Call(string _address, int _port, string _words)
        {
            NetworkClientDispatcher client = new NetworkClientDispatcher();
            client.Listen();
            try
            {
                int connectionId = client.Connect(_address, _port);
                GreeterProxy greeter = new GreeterProxy(client, connectionId);
                Console.WriteLine("Created Greeter n°{0} on the server", greeter.ObjectId);
                Console.WriteLine("Greet: {0}", greeter.Greet(_words));
                // After this set, Greet with the default words returns "Good bye, world!" instead
                // of "Hello, world!".
                greeter.Greeting = "Good bye";
                Console.WriteLine("Greeting set, read back: {0}", greeter.Greeting);
                Console.WriteLine("Greet: {0}", greeter.Greet(_words));
                Console.WriteLine("Released: {0}", client.ReleaseServerObject(connectionId, greeter.ObjectId));
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure in connecting or calling ends with exit code 1, and the finally
                // block closes the client on both paths.
                Console.Error.WriteLine("Error: {0}", ex.Message);
                return 1;
            }
            finally
            {
                client.Close();
            }
        }
    }
}
