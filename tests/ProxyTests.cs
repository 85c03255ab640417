/*
 * Tests NetworkClientProxy two ways: tied to an object on the server, and wrapping a local object.
 * CalcProxy mirrors Calc's members. Each member forwards through CallCurrentMethod,
 * GetCurrentProperty or SetCurrentProperty, and ByName uses the by-name helpers instead. Check
 * exposes HandleMethodCallResult so its rules can be tested directly. The tests expect each proxy
 * member to give the same result on either target. A server error should be thrown from the proxy
 * member, and a result of the wrong type should throw too.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Quatevia.Network;
using Xunit;

namespace Quatevia.Network.Tests
{
    public class CalcProxy : NetworkClientProxy
    {
        /// <summary>
        /// This constructor creates a server Calc through its (string, int) constructor, so Name is
        /// "proxy" and Total is 1.
        /// </summary>
        public CalcProxy(NetworkClientDispatcher _dispatcher, int _connectionId) : base(_dispatcher, _connectionId, typeof(Calc).FullName, new[] { typeof(string), typeof(int) }, new object[] { "proxy", 1 }) { }
        /// <summary>
        /// This constructor attaches to an object that already exists under _objectId and creates
        /// nothing.
        /// </summary>
        public CalcProxy(NetworkClientDispatcher _dispatcher, int _connectionId, int _objectId) : base(_dispatcher, _connectionId, _objectId) { }
        /// <summary>
        /// This constructor wraps a local Calc, and calls then run on that instance in the same
        /// process.
        /// </summary>
        public CalcProxy(Calc _local) : base(_local) { }

        /// <summary>
        /// NoInlining keeps each forwarding member a separate method at run time, so it is never
        /// folded into its caller.
        /// </summary>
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

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)HandleMethodCallResult(GetCurrentProperty(), typeof(string)); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { SetCurrentProperty(value); }
        }

        public int Total
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (int)HandleMethodCallResult(GetCurrentProperty(), typeof(int)); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { SetCurrentProperty(value); }
        }

        /// <summary>
        /// Calc has a ReadOnly property without a setter and no Nickname property.
        /// </summary>
        public int ReadOnly
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { SetCurrentProperty(value); }
        }

        /// <summary>
        /// Calc has no Nickname, so reading it is expected to fail with DispatcherException.
        /// </summary>
        public string Nickname
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)HandleMethodCallResult(GetCurrentProperty(), typeof(string)); }
        }

        /// <summary>
        /// Sets Name and reads Total and Hello by naming them on Calc.
        /// </summary>
        public string ByName(string _name)
        {
            // After Total is set to 42, ByName("named") sets Name, then joins Total and Hello into
            // "42 hello named".
            SetProperty(typeof(Calc), "Name", _name);
            return GetProperty(typeof(Calc), "Total") + " " + CallMethod(typeof(Calc), "Hello");
        }

        public object Check(object _result, Type _expected)
        {
            return HandleMethodCallResult(_result, _expected);
        }
    }

    /// <summary>
    /// Calc with an overload of Hello, which a local call must tell apart.
    /// </summary>
    public class PoliteCalc : Calc
    {
        /// <summary>
        /// Hello(string) overloads Calc.Hello(); the test expects the proxy's parameterless Hello
        /// to run the parameterless overload, which gives "hello " because Name is null.
        /// </summary>
        public string Hello(string _to) { return "hello " + _to; }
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
                // Both proxies point at one server object, so calls made through either one reach
                // the same Calc.
                CalcProxy attached = new CalcProxy(net.Client, id, created.ObjectId);

                Assert.Equal("hello proxy", created.Hello());
                Assert.Equal(10, attached.Twice(5));
                // The server throw surfaces from the proxy call as an exception whose
                // InnerException holds "boom".
                Assert.Equal("boom", Assert.ThrowsAny<Exception>(() => attached.Fail("boom")).InnerException.Message);
            }
        }

        [Fact]
        public void ProxyRunsItsMethodsOnALocalObject()
        {
            CalcProxy local = new CalcProxy(new Calc("local", 0));

            Assert.Equal("hello local", local.Hello());
            Assert.Equal(6, local.Twice(3));
            Assert.Equal("hello ", new CalcProxy(new PoliteCalc()).Hello());
            // Locally the throw comes back as a TargetInvocationException wrapping the original,
            // as reflection invocation does.
            Assert.Equal("boom", Assert.IsType<TargetInvocationException>(Record.Exception(() => local.Fail("boom"))).InnerException.Message);
        }

        [Fact]
        public void ProxyReadsAndWritesServerProperties()
        {
            using (Loopback net = new Loopback(40132))
            {
                int id = net.Connect();
                CalcProxy proxy = new CalcProxy(net.Client, id);

                proxy.Name = "Message";
                proxy.Total = 42;

                Assert.Equal("Message", proxy.Name);
                Assert.Equal(42, proxy.Total);
                Assert.Equal("hello Message", proxy.Hello());
                Assert.Equal("42 hello named", proxy.ByName("named"));
                Assert.IsType<DispatcherException>(Record.Exception(() => proxy.Nickname));
                Assert.IsType<DispatcherException>(Record.Exception(() => proxy.ReadOnly = 1));
                // A string sent to the int property Total is refused, and the next line checks
                // that Total still holds 42.
                Assert.IsType<DispatcherException>(net.Client.SetServerProperty(id, proxy.ObjectId, new NetworkMessagePropertyHeader(0, typeof(Calc).GetProperty("Total")), "text"));
                Assert.Equal(42, proxy.Total);
                // A null value round-trips through the server as null.
                proxy.Name = null;
                Assert.Null(proxy.Name);
            }
        }

        [Fact]
        public void ProxyReadsAndWritesLocalProperties()
        {
            Calc local = new Calc();
            CalcProxy proxy = new CalcProxy(local);

            proxy.Name = "Message";
            proxy.Total = 42;

            Assert.Equal("Message", proxy.Name);
            // Writes through a local proxy land on the wrapped instance itself.
            Assert.Equal(42, local.Total);
            Assert.Equal("42 hello named", proxy.ByName("named"));
        }

        [Fact]
        public void ResultOfTheWrongTypeOrAnExceptionThrows()
        {
            CalcProxy proxy = new CalcProxy(new Calc());

            // Any value passes when the expected type is object; null passes for int; a string
            // where an int is expected throws with "Expect Int32 but get String"; and an exception
            // given as the result is thrown as it is.
            Assert.Equal("text", proxy.Check("text", typeof(object)));
            Assert.Null(proxy.Check(null, typeof(int)));
            Assert.Contains("Expect Int32 but get String", Assert.ThrowsAny<Exception>(() => proxy.Check("text", typeof(int))).Message);
            Assert.Throws<NotSupportedException>(() => proxy.Check(new NotSupportedException(), typeof(int)));
        }
    }
}
