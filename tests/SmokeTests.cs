using System;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class Calc
    {
        public Calc() { }
        public Calc(int start) { Total = start; }
        public int Total { get; set; }
        public int Add(int a, int b) { Total += a + b; return Total; }
        public string Hello() { return "hello"; }
    }

    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            var server = new NetworkServerDispatcher();
            server.InstanciableType.Add(typeof(Calc));
            server.AllowAllClients = true;
            server.Listen("127.0.0.1", 40101);
            var client = new NetworkClientDispatcher();
            client.Listen();
            try
            {
                int id = client.Connect("127.0.0.1", 40101);
                for (int i = 0; i < 5; i++)
                {
                    object oid = client.InstanciateServerObject(id, typeof(Calc).FullName, new[] { typeof(int) }, new object[] { 3 });
                    if (oid is Exception) throw (Exception)oid;
                    object r = client.CallServerMethod(id, (int)oid, typeof(Calc).GetMethod("Add"), new object[] { 1, 2 });
                    Assert.Equal(6, r);
                    Assert.Equal("hello", client.CallServerMethod(id, (int)oid, typeof(Calc).GetMethod("Hello"), null));
                }
            }
            finally
            {
                client.Close();
                server.Close();
            }
        }
    }
}
