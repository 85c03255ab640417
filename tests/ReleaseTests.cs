/*
 * Tests releasing objects on the server. An explicit release removes one object and raises
 * ObjectReleased, and closing the connection releases the rest. Releasing an unknown id, or one
 * owned by another connection, comes back as a DispatcherException and leaves the object usable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class ReleaseTests
    {
        [Fact]
        public void ReleasedObjectIsGoneAndTheRestGoWithTheConnection()
        {
            using (Loopback net = new Loopback(40151))
            {
                List<object> released = new List<object>();
                net.Server.ObjectReleased += (s, e) => released.Add(e.InstanciatedObject);
                int id = net.Connect();
                int first = net.Create(id);
                int second = net.Create(id);
                object firstInstance = net.Server.InstanciatedObjetById(id, first).InstanciatedObject;
                object secondInstance = net.Server.InstanciatedObjetById(id, second).InstanciatedObject;

                Assert.Equal(true, net.Client.ReleaseServerObject(id, first));

                // Only the explicitly released instance has been reported so far.
                Assert.Equal(new List<object> { firstInstance }, released);
                Assert.IsType<DispatcherException>(net.Call(id, first, "Hello"));
                Assert.Equal("hello ", net.Call(id, second, "Hello"));

                net.Client.Listener.CloseConnection(id);
                // The server handles the close on its own thread, so this polls every 10 ms for up
                // to 500 rounds, about five seconds.
                for (int i = 0; i < 500 && released.Count < 2; i++)
                    Thread.Sleep(10);
                Assert.Equal(new List<object> { firstInstance, secondInstance }, released);
                Assert.Empty(net.Server.InstanciatedObjects);
            }
        }

        [Fact]
        public void ReleasingAnUnknownOrAnotherConnectionsObjectComesBackAsAnException()
        {
            using (Loopback net = new Loopback(40152))
            {
                int id = net.Connect();
                int otherId = net.Connect();
                int others = net.Create(otherId);

                Assert.IsType<DispatcherException>(net.Client.ReleaseServerObject(id, 99));
                // The object belongs to otherId, so releasing it through id is refused, and the
                // next line shows it still works.
                Assert.IsType<DispatcherException>(net.Client.ReleaseServerObject(id, others));
                Assert.Equal("hello ", net.Call(otherId, others, "Hello"));
            }
        }
    }
}
