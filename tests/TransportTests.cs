/*
 * Tests the transport layer. A FileInfo argument reaches the server as a copy in a file that is
 * deleted when the connection closes. Turning on encryption at one end is mirrored by the other,
 * and calls still work. An event log on the server listener writes a CSV file with one header
 * line. Every server dispatcher event is raised, and a DataReceived handler may take a message for
 * itself. Work done on listener threads is awaited with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// This checks the condition every 10 ms for up to 500 rounds, about five seconds, and
        /// returns the final check, so a timeout gives false.
        /// </summary>
        static bool WaitFor(Func<bool> _condition)
        {
            for (int i = 0; i < 500 && !_condition(); i++)
                Thread.Sleep(10);
            return _condition();
        }

        [Fact]
        public void FileArgumentArrivesAsALocalCopyDeletedOnClose()
        {
            string source = Path.GetTempFileName();
            File.WriteAllText(source, "file content");
            try
            {
                using (Loopback net = new Loopback(40141))
                {
                    int id = net.Connect();
                    int objectId = net.Create(id);

                    // ReadFile answers "path|content", and the split yields the path the server
                    // read and the text found there.
                    string[] answer = ((string)net.Call(id, objectId, "ReadFile", new FileInfo(source))).Split('|');

                    Assert.Equal("file content", answer[1]);
                    // The server reads from another path, meaning a copy of the file.
                    Assert.NotEqual(source, answer[0]);
                    Assert.True(File.Exists(answer[0]));
                    File.WriteAllText(source, "");
                    // With the source emptied, the content part is empty and the answer ends with
                    // "|".
                    Assert.EndsWith("|", (string)net.Call(id, objectId, "ReadFile", new FileInfo(source)));
                    net.Client.Listener.CloseConnection(id);
                    // The copy is removed on the server thread after the close, so this waits for
                    // it.
                    Assert.True(WaitFor(() => !File.Exists(answer[0])));
                }
            }
            finally
            {
                File.Delete(source);
            }
        }

        [Fact]
        public void EncryptedConnectionStillCarriesCalls()
        {
            using (Loopback net = new Loopback(40142))
            {
                int id = net.Connect();
                NetworkConnection connection = net.Client.Listener.ConnectionById(id);

                // Encryption is turned on at the client end only; the next checks expect the
                // server's connection to follow.
                connection.EncryptTransmission = true;

                Assert.True(connection.EncryptTransmission);
                Assert.True(WaitFor(() => net.Server.Listener.Connections[0].EncryptTransmission));
                // A new Calc starts with Total 0, so 4 + 5 + 7 gives 16.
                Assert.Equal(16, net.Call(id, net.Create(id), "Add", 4, 5, 7));
            }
        }

        [Fact]
        public void EventLogFlushesACsvFileWithItsHeader()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "network.csv");
            using (Loopback net = new Loopback(40143))
            {
                NetworkEventLog log = new NetworkEventLog(path);
                ConcurrentQueue<NetworkEventType> added = new ConcurrentQueue<NetworkEventType>();
                log.EventAdded += (s, e) => added.Enqueue(e.NetworkEvent.EventType);
                net.Server.Listener.EventLog = log;

                int id = net.Connect();
                net.Call(id, net.Create(id), "Hello");
                log.Flush();

                // The expected header joins its column names with the current culture's list
                // separator.
                string separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                string[] lines = File.ReadAllLines(path);
                Assert.Equal(string.Join(separator, "From", "Date", "Type", "Object", "Text"), lines[0]);
                // The header must appear exactly once, even though events were written more than
                // once.
                Assert.Equal(1, Array.FindAll(lines, l => l.StartsWith("From")).Length);
                Assert.Contains(lines, l => l.Contains("Connection opened"));
                Assert.Contains(lines, l => l.Contains("Instanciated object Calc"));
                Assert.Contains(NetworkEventType.DataReceived, added);
                Assert.Contains(NetworkEventType.DataSent, added);
            }
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void DispatcherRaisesItsEvents()
        {
            using (Loopback net = new Loopback(40144))
            {
                ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
                net.Server.ConnectionOpened += (s, e) => seen.Enqueue("opened");
                net.Server.ConnectionClosed += (s, e) => seen.Enqueue("closed");
                net.Server.DataSended += (s, e) => seen.Enqueue("sended");
                net.Server.ConnectionStateChanged += (s, e) => seen.Enqueue("state");
                net.Server.ListenerStateChanged += (s, e) => seen.Enqueue("listener");
                net.Server.DataReceived += (s, e) =>
                {
                    // Setting Handled on the raw value message claims it for the handler.
                    if (e.ReceivedData is NetworkMessageValue && "raw".Equals(((NetworkMessageValue)e.ReceivedData).Value))
                    {
                        seen.Enqueue("raw");
                        e.Handled = true;
                    }
                };

                int id = net.Connect();
                // Send passes a bare value message outside any dialog, which only the DataReceived
                // handler acts on.
                net.Client.Send(id, new NetworkMessageValue("raw"));
                Assert.True(WaitFor(() => seen.Contains("raw")));
                Assert.Equal("hello ", net.Call(id, net.Create(id), "Hello"));
                net.Client.Listener.CloseConnection(id);
                Assert.True(WaitFor(() => seen.Contains("closed")));
                net.Server.Close();

                // The SortedSet removes duplicates and sorts, so the test checks that each event
                // was raised at least once, whatever the order or count.
                Assert.Equal(new[] { "closed", "listener", "opened", "raw", "sended", "state" }, new SortedSet<string>(seen));
            }
        }
    }
}
