/*
 * Runs the dispatchers end to end over loopback TCP, each test on a port of its own through
 * Loopback, which registers Calc and closes both ends on dispose. The tests cover which clients
 * may connect, creating objects and calling their methods with varied arguments, when a dialog's
 * end message is sent, and ObjectInstanciated handlers that refuse, swap or supply the instance. A
 * remote failure comes back as the return value of the call rather than being thrown, so most
 * checks look at the type of the returned object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void AllowedClientConnectsAndOthersAreTurnedAway()
        {
            // Passing false leaves AllowAllClients off, so only addresses given to
            // AddAllowedClient may connect.
            using (Loopback allowed = new Loopback(40111, false))
            using (Loopback other = new Loopback(40112, false))
            {
                allowed.Server.AddAllowedClient("127.0.0.1");
                other.Server.AddAllowedClient("127.0.0.2");

                Assert.True(allowed.Connect() > 0);
                Assert.ThrowsAny<Exception>(() => other.Connect());

                // While the other server still holds port 40112, Listen on the same port is
                // expected to throw; once that server is closed the port is free and the late
                // server takes it.
                NetworkServerDispatcher late = new NetworkServerDispatcher();
                late.AllowAllClients = true;
                Assert.ThrowsAny<Exception>(() => late.Listen("127.0.0.1", 40112));
                other.Server.Close();
                late.Listen("127.0.0.1", 40112);
                // This connection now reaches the late server, which allows every client.
                Assert.True(other.Connect() > 0);
                late.Close();
            }
        }

        [Fact]
        public void ConnectionOpenedHandlerCanRefuse()
        {
            using (Loopback net = new Loopback(40113))
            {
                // Setting AcceptConnection to false in the handler makes the client's Connect
                // throw.
                net.Server.ConnectionOpened += (s, e) => e.AcceptConnection = false;
                Assert.ThrowsAny<Exception>(() => net.Connect());
            }
        }

        [Fact]
        public void ConnectWithClosedListenerThrows()
        {
            NetworkClientDispatcher client = new NetworkClientDispatcher();
            // Listen was never called on this client dispatcher, and Connect is expected to fail
            // with NetworkException.
            Assert.Throws<NetworkException>(() => client.Connect("127.0.0.1", 40114));
        }
    }

    public class CallTests
    {
        [Fact]
        public void CreatesObjectsAndCallsTheirMethods()
        {
            using (Loopback net = new Loopback(40121))
            {
                int id = net.Connect();
                int plain = net.Create(id);
                // This picks the (string, int) constructor by its signature, so Name is "n" and
                // Total is 10; the id comes back boxed as object and is cast at its use.
                object withArgs = net.Client.InstanciateServerObject(id, typeof(Calc).FullName, new[] { typeof(string), typeof(int) }, new object[] { "n", 10 });

                // The parameterless constructor leaves Name null, and concatenating null gives
                // "hello ".
                Assert.Equal("hello ", net.Call(id, plain, "Hello"));
                Assert.Equal(8, net.Call(id, plain, "Twice", 4));
                Assert.Equal("got 5", net.Call(id, plain, "Describe", 5));
                // The MethodInfo comes from CallTests.Describe(string), not from Calc; the
                // expected "got pear" shows the server runs Calc.Describe(object) with the string.
                Assert.Equal("got pear", net.Client.CallServerMethod(id, plain, typeof(CallTests).GetMethod("Describe"), new object[] { "pear" }));
                Assert.Equal("got ", net.Call(id, plain, "Describe", (object)null));
                // A 250000-byte array arrives as a byte array, and Describe prints its type name.
                Assert.Equal("got System.Byte[]", net.Call(id, plain, "Describe", new byte[250000]));
                // Total starts at 10 from the constructor and Add adds 1 + 2 + 3, giving 16.
                Assert.Equal(16, net.Call(id, (int)withArgs, "Add", 1, 2, 3));
                Assert.Equal("hello n", net.Call(id, (int)withArgs, "Hello"));
            }
        }

        /// <summary>
        /// Declares a narrower parameter than Calc.Describe(object).
        /// </summary>
        public static string Describe(string _value)
        {
            // This method is never run; only its MethodInfo is used, in the call that expects "got
            // pear".
            return null;
        }

        [Fact]
        public void DialogEndIsSentBeforeTheWaitingCallerGoesOn()
        {
            using (Loopback net = new Loopback(40124))
            {
                List<NetworkDialogState> statesWhenEndSent = new List<NetworkDialogState>();
                // The handler records the state of the newest client dialog at the moment a
                // DialogEnd message is sent.
                net.Client.DataSended += (s, e) =>
                {
                    if (e.SendedData is NetworkMessageDialogEnd)
                        statesWhenEndSent.Add(net.Client.Dialogs[net.Client.Dialogs.Count - 1].State);
                };
                int id = net.Connect();

                // Create and Call are one dialog each, so two ends are sent, and both are expected
                // while the dialog is still Begun, that is before the waiting caller goes on.
                Assert.Equal(6, net.Call(id, net.Create(id), "Twice", 3));
                Assert.Equal(new List<NetworkDialogState> { NetworkDialogState.Begun, NetworkDialogState.Begun }, statesWhenEndSent);
            }
        }

        [Fact]
        public void ErrorsComeBackAsExceptions()
        {
            using (Loopback net = new Loopback(40122))
            {
                int id = net.Connect();
                int objectId = net.Create(id);

                // StringBuilder is not in InstanciableType, so creating it is refused.
                object unregistered = net.Client.InstanciateServerObject(id, "System.Text.StringBuilder", null, null);
                // Fail throws on the server; the returned exception carries that throw, with
                // "boom", as its InnerException.
                object thrown = net.Call(id, objectId, "Fail", "boom");
                // Trim is a string method and Calc has none, so there is nothing to run.
                object notFound = net.Client.CallServerMethod(id, objectId, typeof(string).GetMethod("Trim", Type.EmptyTypes), null);
                // No object with id 99 was ever created on this connection.
                object unknownObject = net.Call(id, 99, "Hello");
                object wrongValue = net.Call(id, objectId, "Twice", "x");
                // A string value is paired with an int constructor signature.
                object wrongConstructorValue = net.Client.InstanciateServerObject(id, "Calc", new[] { typeof(int) }, new object[] { "x" });

                Assert.IsType<DispatcherException>(unregistered);
                Assert.Equal("boom", Assert.IsAssignableFrom<Exception>(thrown).InnerException.Message);
                Assert.IsType<DispatcherException>(notFound);
                Assert.IsType<DispatcherException>(unknownObject);
                Assert.IsType<DispatcherException>(wrongValue);
                Assert.IsType<DispatcherException>(wrongConstructorValue);
                // After all six errors the connection and the object still answer normally.
                Assert.Equal("hello ", net.Call(id, objectId, "Hello"));
            }
        }
    }

    public class InstanciationEventTests
    {
        /// <summary>
        /// The derived type the handler swaps in; the test checks only the type of the created
        /// object.
        /// </summary>
        public class LoudCalc : Calc
        {
            public new string Hello() { return "HELLO"; }
        }

        [Fact]
        public void ObjectInstanciatedCanRefuseSwapTheTypeOrHandInTheInstance()
        {
            using (Loopback net = new Loopback(40123))
            {
                Calc handedIn = new Calc("given", 1);
                // The handler reads mode when the server creates an object, and the test sets it
                // before each request.
                string mode = "";
                net.Server.ObjectInstanciated += (s, e) =>
                {
                    if (mode == "refuse") e.Allow = false;
                    else if (mode == "swap") e.ObjectType = typeof(LoudCalc);
                    else if (mode == "hand in") e.InstanciatedObject = handedIn;
                };
                int id = net.Connect();

                mode = "refuse";
                Assert.IsType<DispatcherException>(net.Client.InstanciateServerObject(id, typeof(Calc).FullName, null, null));
                mode = "swap";
                // When the type is swapped, creation still succeeds and returns an id.
                int swapped = net.Create(id);
                mode = "hand in";
                int given = net.Create(id);

                // InstanciatedObjetById returns the server's record for a connection and object
                // id, which holds the live instance.
                Assert.IsType<LoudCalc>(net.Server.InstanciatedObjetById(id, swapped).InstanciatedObject);
                Assert.Same(handedIn, net.Server.InstanciatedObjetById(id, given).InstanciatedObject);
                // The handed-in instance was built with Name "given", so the call shows it is the
                // object being used.
                Assert.Equal("hello given", net.Call(id, given, "Hello"));
            }
        }
    }
}
