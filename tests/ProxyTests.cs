using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class CalcProxy : NetworkClientProxy
    {
        public CalcProxy(NetworkClientDispatcher _dispatcher, int _connectionId) : base(_dispatcher, _connectionId, typeof(Calc).FullName, new[] { typeof(string), typeof(int) }, new object[] { "proxy", 1 }) { }
        public CalcProxy(NetworkClientDispatcher _dispatcher, int _connectionId, int _objectId) : base(_dispatcher, _connectionId, _objectId) { }
        public CalcProxy(Calc _local) : base(_local) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Hello()
        {
            return (string)HandleMethodCallResult(CallCurrentMethod(null), typeof(string));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Twice(int _value)
        {
            return (int)HandleMethodCallResult(CallCurrentMethod(new object[] { _value }), typeof(int));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Fail(string _text)
        {
            return (string)HandleMethodCallResult(CallCurrentMethod(new object[] { _text }), typeof(string));
        }

        public object Check(object _result, Type _expected)
        {
            return HandleMethodCallResult(_result, _expected);
        }
    }

    public class ProxyTests
    {
        [Fact]
        public void ProxyRunsItsMethodsOnTheServerObject()
        {
            using (Loopback net = new Loopback(40131))
            {
                int id = net.Connect();
                CalcProxy created = new CalcProxy(net.Client, id);
                CalcProxy attached = new CalcProxy(net.Client, id, created.ObjectId);

                Assert.Equal("hello proxy", created.Hello());
                Assert.Equal(10, attached.Twice(5));
                Assert.Equal("boom", Assert.ThrowsAny<Exception>(() => attached.Fail("boom")).InnerException.Message);
            }
        }

        [Fact]
        public void ProxyRunsItsMethodsOnALocalObject()
        {
            CalcProxy local = new CalcProxy(new Calc("local", 0));

            Assert.Equal("hello local", local.Hello());
            Assert.Equal(6, local.Twice(3));
            Assert.Equal("boom", Assert.IsType<TargetInvocationException>(Record.Exception(() => local.Fail("boom"))).InnerException.Message);
        }

        [Fact]
        public void ResultOfTheWrongTypeOrAnExceptionThrows()
        {
            CalcProxy proxy = new CalcProxy(new Calc());

            Assert.Equal("text", proxy.Check("text", typeof(object)));
            Assert.Null(proxy.Check(null, typeof(int)));
            Assert.Contains("Expect Int32 but get String", Assert.ThrowsAny<Exception>(() => proxy.Check("text", typeof(int))).Message);
            Assert.Throws<NotSupportedException>(() => proxy.Check(new NotSupportedException(), typeof(int)));
        }
    }
}
