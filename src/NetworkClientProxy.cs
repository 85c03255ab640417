/*
 * Forwards method calls made on a proxy either to a server object through a
 * NetworkClientDispatcher or, when there is no usable connection, to a local object through
 * reflection. The constructor picks the mode: attach to an existing server object by id, ask the
 * server to create one, or wrap a local instance with both ids at zero. CallCurrentMethod is
 * protected so derived proxies can call it; it reads the call stack to find which method was
 * invoked and dispatches a call of that name. Errors from either path come back as Exception
 * values, and HandleMethodCallResult rethrows them or checks the result type.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace Quatevia.Network
{
	/// <summary>
	/// This class allows developper to easily call any network server method.
	/// </summary>
	/// <remarks>
	/// <code>
	/// CallerObject c = new CallerObject("127.0.0.1");
	/// c.Param1 = "Message";
	/// c.CallSomeMethod();
	/// </code>
	/// </remarks> 
    public class NetworkClientProxy
    {
        #region Fields
        /// <summary>
        /// Remote mode needs all three of these: a non-null dispatcher, connectionId above zero and
        /// objectId above zero. If any one is missing, CallMethod falls back to localObject.
        /// </summary>
        private int connectionId;
        private int objectId;
        private NetworkClientDispatcher dispatcher;
        /// <summary>
        /// This is the target of local calls, and it is null after either remote constructor.
        /// </summary>
        private object localObject;
        #region Fields - Constructors
        /// <summary>
        /// Attaching object instance to an already existing remote server object.
        /// </summary>
        /// <param name="_dispatcher">Network client dispatcher instance.</param>
        /// <param name="_connectionId">Connection identifier on client side.</param>
        /// <param name="_objectId">Object identifier on server side.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkClientProxy(NetworkClientDispatcher _dispatcher, int _connectionId, int _objectId)
        {
            // Register new caller object with its connection id and its attachement id
            this.connectionId = _connectionId;
            // No server round trip happens here. _objectId is used as given, and it is only
            // checked to be above zero when a call is made.
            this.dispatcher = _dispatcher;
            this.objectId = _objectId;
            this.localObject = null;
        }

        /// <summary>
        /// Proxy is asking for remote object instanciation.
        /// </summary>
        /// <param name="_dispatcher">Network client dispatcher instance.</param>
        /// <param name="_connectionId">Connection identifier on client side.</param>
        /// <param name="_remoteTypeName">Object type name, used to instanciate the server object.</param>
        /// <param name="_argsType">The object instanciation parameter type's.</param>
        /// <param name="_argsValues">The object instanciation parameter value's.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkClientProxy(NetworkClientDispatcher _dispatcher, int _connectionId, string _remoteTypeName, Type[] _argsType, object[] _argsValues)
        {
            // Register new caller object with its connection id 
            this.connectionId = _connectionId;
            // The dispatcher and connectionId must be set first, because DoRemoteInstanciation
            // reads them from the fields rather than from the parameters.
            this.dispatcher = _dispatcher;
            // no local object
            this.localObject = null;
            // instanciates the server object
            this.objectId = this.DoRemoteInstanciation(_remoteTypeName, _argsType, _argsValues);
        }

        /// <summary>
        /// Register a local object to manage remotly.
        /// This constructor allows to instanciate an object locally and to have it managing by a remote server.
        /// Available for earliness creation of object instance.
        /// </summary>
        /// <param name="_localObject">Local object instance to manage remotly.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkClientProxy(object _localObject)
        {
            // Zero ids keep CallMethod on the local path, since remote calls require both ids to
            // be above zero.
            this.connectionId = 0;       // means no connection
            this.objectId = 0;
            this.dispatcher = null;     // means no dispatcher
            // Register local object to manage.
            this.localObject = _localObject;
        }

        #endregion

        #region Fields - Protected methods
        /// <summary>
        /// Asks the server to create _typeName and returns the new object id. Argument types and
        /// values must be both null, or both non-null with equal lengths; for example, two types
        /// with one value throw DispatcherException before any call. The reply goes through
        /// HandleMethodCallResult with typeof(int), so a returned exception is rethrown and a
        /// non-int result throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected int DoRemoteInstanciation(string _typeName, Type[] _argsType, object[] _argsValues)
        {
            // abort if parameters are invalid or uncorrect
            if ((dispatcher == null) || (connectionId <= 0) || (_typeName == null) || (String.Empty.Equals(_typeName)) || ((_argsType == null) && (_argsValues != null) || (_argsType != null) && (_argsValues == null) || ((_argsType != null) && (_argsValues != null) && (_argsType.Length != _argsValues.Length))))
            {
                throw new DispatcherException(String.Format("Connection lost with server. Could not instanciate {0}.", _typeName));
            }

            // ask server to instanciate object
            return (int)this.HandleMethodCallResult(dispatcher.InstanciateServerObject(connectionId, _typeName, _argsType, _argsValues), typeof(int));
        }

        /// <summary>
        /// Level 1 makes CallMethod resolve the method that called CallCurrentMethod. CallMethod
        /// raises the level to 2, and frames 0, 1 and 2 are CallMethod, CallCurrentMethod and that
        /// caller. NoInlining on these members keeps each one as its own frame, so the count holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object CallCurrentMethod(object[] _parametersValues)
        {
            return this.CallMethod(1, _parametersValues);
        }

        /// <summary>
        /// Call the method found at the given level of the call stack, remotly if connected, otherwise on the local object.
        /// </summary>
        /// <param name="_callStackLevel">The call stack level to use to determine the calling method. (0=this method, 1=calling method ... n)</param>
        /// <param name="_parametersValues">The parameter values of the call.</param>
        /// <returns>The calling method result value, the trapped exception, or null if none.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object CallMethod(int _callStackLevel, object[] _parametersValues)
        {
            // The trace is taken inside CallMethod, so frame 0 is CallMethod itself.
            StackTrace callingStack = new StackTrace();
            StackFrame[] frames = callingStack.GetFrames();
            // Shifts the level past CallMethod's own frame, so level 0 becomes frame 1, the direct
            // caller.
            _callStackLevel++;   //increment of 1 to start on the good level on stack trace.

            // A level beyond the stack depth ends in the DispatcherException below, which reports
            // the already incremented level.
            if ((_callStackLevel >= 0) && (_callStackLevel < frames.Length))
            {
                StackFrame callingFrame = frames[_callStackLevel];

                // casting to method info
                return this.CallMethod(callingFrame.GetMethod() as MethodInfo, _parametersValues);
            }
            else
            {
                throw new DispatcherException(String.Format("Calling stack level too long: {0} frames.", _callStackLevel));
            }
        }

        /// <summary>
        /// Calls the method remotly if connected, otherwise the method of the same name on the local object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object CallMethod(MethodInfo methodInfo, object[] _parametersValues)
        {
            // With no usable remote state and no local object there is nothing to call, so
            // this throws. If localObject exists, execution continues into the local branch.
            if ((dispatcher == null) || (connectionId <= 0) || (objectId <= 0))
            {
                // opps no dispacther, no connectionId and objectId, we are not in a correct state
                if (localObject == null)
                {
                    throw new DispatcherException(String.Format("Connection lost with server and local object do not exist. Could not call {0}.",methodInfo.Name));
                }
            }

            if ((dispatcher != null) && (connectionId > 0) && (objectId > 0))
            {
                // calling remote
                try
                {
                    // Any exception from the dispatcher is returned as the result rather than
                    // thrown, so the value has to go through HandleMethodCallResult for the
                    // error to surface.
                    return dispatcher.CallServerMethod(connectionId, objectId, methodInfo, _parametersValues);
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }
            else
            {
                // calling locale
                MethodInfo method = methodInfo;
                methodInfo = localObject.GetType().GetMethod(method.Name, Array.ConvertAll(method.GetParameters(), p => p.ParameterType));
                // The lookup matches the calling method's name and parameter types among the
                // public methods of the local object's type, so overloads are told apart.
                if (methodInfo == null)
                {
                    throw new DispatcherException(String.Format("Could not find method {0}({1}) in local object.",method.Name,method.MemberType));
                }
                try
                {
                    // An exception raised inside the local method comes back wrapped by
                    // reflection in a TargetInvocationException. As on the remote path, it is
                    // returned, not thrown.
                    return methodInfo.Invoke(localObject, _parametersValues);
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }
        }

        /// <summary>
        /// Calls the method named _methodName that _type declares, with no argument, under the same rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object CallMethod(Type _type, string _methodName)
        {
            return this.CallMethod(_type.GetMethod(_methodName, Type.EmptyTypes), null);
        }

        #region Fields - Properties getter/setter

        /// <summary>
        /// Sets the property whose accessor (set_X) calls this method; a failure is thrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetCurrentProperty(object _value)
        {
            this.SetProperty(this.CallingProperty(), _value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetProperty(Type _type, string _propertyName, object _value)
        {
            this.SetProperty(_type.GetProperty(_propertyName), _value);
        }

        /// <summary>
        /// Reads the property whose accessor (get_X) calls this method; as with CallCurrentMethod,
        /// a failure comes back as the result for HandleMethodCallResult.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object GetCurrentProperty()
        {
            return this.GetProperty(this.CallingProperty());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object GetProperty(Type _type, string _propertyName)
        {
            return this.GetProperty(_type.GetProperty(_propertyName));
        }

        /// <summary>
        /// Frames 0, 1 and 2 are this method, GetCurrentProperty or SetCurrentProperty, and the
        /// accessor that called it, whose name less its "get_" or "set_" prefix names the property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PropertyInfo CallingProperty()
        {
            MethodBase accessor = new StackTrace().GetFrame(2).GetMethod();
            return accessor.DeclaringType.GetProperty(accessor.Name.Substring(4));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private object GetProperty(PropertyInfo _propertyInfo)
        {
            if ((dispatcher != null) && (connectionId > 0) && (objectId > 0))
            {
                try
                {
                    return dispatcher.GetServerProperty(connectionId, objectId, new NetworkMessagePropertyHeader(objectId, _propertyInfo));
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }
            return this.CallMethod(_propertyInfo.GetGetMethod(), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetProperty(PropertyInfo _propertyInfo, object _value)
        {
            if ((dispatcher != null) && (connectionId > 0) && (objectId > 0))
                this.HandleMethodCallResult(dispatcher.SetServerProperty(connectionId, objectId, new NetworkMessagePropertyHeader(objectId, _propertyInfo), _value), null);
            else
                this.HandleMethodCallResult(this.CallMethod(_propertyInfo.GetSetMethod(), new object[] { _value }), null);
        }
        #endregion

        /// <summary>
        /// If given result is an exception then throw it, otherwise tests return result type validity.
        /// </summary>
        /// <param name="_callResult">The method call result.</param>
        /// <param name="_expectedType">The expected result type.</param>
        /// <returns>Test if expected result is null then check it against the result type.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object HandleMethodCallResult(object _callResult, Type _expectedType)
        {
            // Test result type: CallServerMethod permit only Exception or Null as return type, other types are put inside TResult instance
            if (_callResult is Exception)
            {
                // abort, caller object is aware of a server side exception
                throw _callResult as Exception;
            }
            else if (_expectedType == null || _callResult == null)
            {
                // uncheckable both null or void server method called (no check, return as is)
                return _callResult;
            }
            else
            {
                // check returned value type against expected type (manager type restrict)
                Type resultType = _callResult.GetType();
                // IsAssignableFrom accepts derived types and implemented interfaces. With
                // typeof(object) expected, any non-null result passes, while a string result
                // checked against typeof(int) throws.
                if (_expectedType.IsAssignableFrom(resultType))
                {
                    // return value is correct, give back
                    return _callResult;
                }
                else
                {
                    // abort, invalid return type
                    throw new Exception(String.Format("Invalid result type received. Expect {0} but get {1}.", _expectedType.Name, resultType.Name));
                }
            }
        }
        #endregion
        #endregion

        #region Properties
        /// <summary>
        /// These setters change the mode of later calls. For example, setting ConnectionId to 0 on
        /// a remote proxy sends the next call to LocalObject, or makes it throw if LocalObject is
        /// null.
        /// </summary>
        public int ConnectionId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return connectionId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { connectionId = value; }
        }

        public int ObjectId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return objectId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { objectId = value; }
        }

        public NetworkClientDispatcher Dispatcher
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return dispatcher; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { dispatcher = value; }
        }

        public object LocalObject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return localObject; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { localObject = value; }
        }
        #endregion
    }
}
