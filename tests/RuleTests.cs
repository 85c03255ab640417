/*
 * Tests rules the server keeps when handling requests. A CreateDialog override that returns null
 * refuses a dialog type, and the client gets a DispatcherException with the refusal message.
 * Instanciable types are matched ignoring case and surrounding spaces, by full name or by last
 * segment. Constructors must match their parameter types, where a base type counts, and methods
 * must also match their return type. NetworkEventLog holds events in memory and writes them under
 * a single header line.
 */
using System;
using System.IO;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A server that handles no PropertyGet dialog, as a user's CreateDialog may do.
        /// </summary>
        class NoPropertyGetServer : NetworkServerDispatcher
        {
            protected override NetworkDialog CreateDialog(int _connectionId, int _dialogType)
            {
                // Returning null refuses only PropertyGet dialogs; every other dialog type goes to
                // the base implementation.
                return _dialogType == Constants.DialogTypes.PropertyGet ? null : base.CreateDialog(_connectionId, _dialogType);
            }
        }

        [Fact]
        public void RefusedDialogComesBackAsAnException()
        {
            using (Loopback net = new Loopback(40161, true, new NoPropertyGetServer()))
            {
                int id = net.Connect();
                int objectId = net.Create(id);

                object refused = net.Client.GetServerProperty(id, objectId, new NetworkMessagePropertyHeader(0, typeof(Calc).GetProperty("Name")));

                // The expected message is the refusal text formatted with the name of the client's
                // PropertyGet dialog type.
                Assert.Equal(string.Format(Messages.Dispatcher.DispatcherDialogRefused, typeof(NetworkClientPropertyGetDialog).Name), Assert.IsType<DispatcherException>(refused).Message);
            }
        }

        [Fact]
        public void TypesAreFoundByFullNameOrLastPartAndConstructorsBySignature()
        {
            using (Loopback net = new Loopback(40162))
            {
                // The name is trimmed and compared ignoring case, and "Elsewhere.Calc" matches on
                // its last segment "Calc" alone.
                Assert.Equal(typeof(Calc), net.Server.FindInstanciableType(" quatevia.network.tests.CALC "));
                Assert.Equal(typeof(Calc), net.Server.FindInstanciableType("Elsewhere.Calc"));
                Assert.Equal(typeof(Calc), net.Server.FindInstanciableType("Calc"));
                // Loopback is never registered, so no type is found.
                Assert.Null(net.Server.FindInstanciableType(typeof(Loopback).FullName));

                int id = net.Connect();
                // Calc has no (int, int) constructor.
                object wrongSignature = net.Client.InstanciateServerObject(id, typeof(Calc).FullName, new[] { typeof(int), typeof(int) }, new object[] { 1, 2 });
                // The object signature matches Calc(object), and the call returns the new object's
                // id as an int.
                object baseTypeSignature = net.Client.InstanciateServerObject(id, "Calc", new[] { typeof(object) }, new object[] { 5 });
                // RuleTests.Twice returns long while Calc.Twice returns int, and the failure shows
                // the return type is part of the match.
                object wrongReturnType = net.Client.CallServerMethod(id, net.Create(id), typeof(RuleTests).GetMethod("Twice"), new object[] { 1 });

                Assert.IsType<DispatcherException>(wrongSignature);
                Assert.IsType<DispatcherException>(wrongReturnType);
                Assert.IsType<int>(baseTypeSignature);
            }
        }

        /// <summary>
        /// This method is never run; only its MethodInfo is used.
        /// </summary>
        public static long Twice(int _value)
        {
            return 2L * _value;
        }

        [Fact]
        public void EventLogWritesEachEventOnceUnderOneHeader()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.csv");
            NetworkEventLog log = new NetworkEventLog(path);
            try
            {
                // A hundred Misc events stay in memory, and no file is created yet.
                for (int i = 0; i < 100; i++)
                    log.AddEvent(new NetworkEvent(NetworkEventType.Misc, "here", "event " + i, ""));
                Assert.False(File.Exists(path));

                // A ConnectionOpened event writes the file: one header line plus 101 events makes
                // 102 lines.
                log.AddEvent(new NetworkEvent(NetworkEventType.ConnectionOpened, "here", "event 100", ""));
                Assert.Equal(102, File.ReadAllLines(path).Length);

                // After Flush the closed event is written too, making 103 lines under a single
                // header.
                log.AddEvent(new NetworkEvent(NetworkEventType.ConnectionClosed, "here", "event 101", ""));
                log.Flush();
                string[] lines = File.ReadAllLines(path);
                Assert.Equal(103, lines.Length);
                Assert.StartsWith("From", lines[0]);
                Assert.Contains("Connection closed", lines[102]);

                // A bare file name has no directory part, so the file is created relative to the
                // current directory and deleted afterwards.
                string bareName = Path.GetFileName(Path.GetDirectoryName(path)) + ".csv";
                NetworkEventLog bare = new NetworkEventLog(bareName);
                bare.AddEvent(new NetworkEvent(NetworkEventType.Misc, "here", "bare", ""));
                bare.Flush();
                Assert.True(File.Exists(bareName));
                File.Delete(bareName);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }
    }
}
