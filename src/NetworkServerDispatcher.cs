using System;
using System.Collections.Generic;
using System.Reflection;


namespace Quatevia.Network
{
	/// <summary>
	/// Dispatcher for server-side.
	/// </summary>
	public class NetworkServerDispatcher : NetworkDispatcher
	{
		private List<NetworkServerInstanciatedObject> instanciatedObjects;
		private int instanciatedObjectsCounter;
		private List<Type> instanciableType;
		private NetworkObjectInstanciationEventHandler objectInstanciated;
		private NetworkObjectReleaseEventHandler objectReleased;

		/// <summary>
		/// Initializes a new instance of the NetworkServerDispatcher class.
		/// </summary>
		public NetworkServerDispatcher()
		{
			instanciatedObjects = new List<NetworkServerInstanciatedObject>();
			instanciableType = new List<Type>();

			listener = new NetworkServerListener();
			listener.ListenerStateChanged += new NetworkListenerStateChangedEventHandler(listener_ListenerStateChanged);
			listener.ConnectionStateChanged += new NetworkConnectionStateChangedEventHandler(listener_ConnectionStateChanged);
			listener.ConnectionOpened += new NetworkConnectionOpenedEventHandler(listener_ConnectionOpened);
			listener.ConnectionClosed += new NetworkConnectionClosedEventHandler(listener_ConnectionClosed);
			listener.DataReceived += new NetworkReceptionEventHandler(listener_DataReceived);
			listener.DataSended += new NetworkEmissionEventHandler(listener_DataSended);
		}

		/// <summary>
		/// Creates a NetworkDialog according to given dialog type.
		/// </summary>
		/// <remarks>
		/// If the type is unknown, a DispatcherException is fired. Provides your own implementation if you wish to handle other dialog types (e.g. to implement the native calls).
		/// </remarks>
		/// <param name="_connectionId">Connection which the dialog is attach to.</param>
		/// <param name="_dialogType">Dialog type.</param>
		/// <returns></returns>
		protected override NetworkDialog CreateDialog(int _connectionId, int _dialogType)
		{
			NetworkDialog dialog;
			switch (_dialogType)
			{
				case Constants.DialogTypes.MethodCall:
					dialog = new NetworkServerMethodCallDialog(this, _connectionId);
					break;

				case Constants.DialogTypes.ObjetInstanciation:
					dialog = new NetworkServerObjectInstanciationDialog(this, _connectionId);
					break;

				case Constants.DialogTypes.ObjectRelease:
					dialog = new NetworkServerObjectReleaseDialog(this, _connectionId);
					break;

				case Constants.DialogTypes.PropertyGet:
					dialog = new NetworkServerPropertyGetDialog(this, _connectionId);
					break;

				case Constants.DialogTypes.PropertySet:
					dialog = new NetworkServerPropertySetDialog(this, _connectionId);
					break;

				default:
					throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherUnknownDialogType, _dialogType));
			}

			return dialog;
		}

		protected override void listener_ConnectionClosed(object sender, NetworkConnectionEventArgs e)
		{
			base.listener_ConnectionClosed(sender, e);

			// Release user's object instances associated to this connection.
			List<NetworkServerInstanciatedObject> l = instanciatedObjects.FindAll(delegate(NetworkServerInstanciatedObject o) { return o.ConnectionId == e.Connection.Id; });
			foreach (NetworkServerInstanciatedObject o in l)
			{
				ReleaseObject(o.ConnectionId, o.ObjectId);
			}
		}

		#region Management of client's autorisation.

		/// <summary>
		/// Adds a client ip adress to allowed client list.
		/// </summary>
		/// <remarks>
		/// This method is just short-cut to avoid to use server listener's one.
		/// </remarks>
		/// <param name="_clientIPAdress">Client ip adress to add to your allowed client list.</param>
		public void AddAllowedClient(string _clientIPAdress)
		{
			ServerListener.AllowedClients.Add(_clientIPAdress);
		}

		/// <summary>
		/// AllowAllClients setter/getter.
		/// </summary>
		/// <remarks>
		/// This is just a little wrapper allowing direct access of server listener's AllowAllClients property.
		/// </remarks>
		public bool AllowAllClients
		{
			get { return ServerListener.AllowAllClients; }
			set { ServerListener.AllowAllClients = value; }
		}
		#endregion Management of client's autorisation.


		#region Methods calling use.

		/// <summary>
		/// Finds a method in an instance of instanciated object.
		/// </summary>
		/// <remarks>
		/// Methods must be public and instantiable object must have been declared valid with AddInstanciableType() method.
		/// </remarks>
		/// <param name="_connectionId">Connection id.</param>
		/// <param name="_methodHeader">Method call header.</param>
		/// <returns></returns>
		public MethodInfo FindMethod(int _connectionId, NetworkMessageMethodHeader _methodHeader)
		{
			object o = InstanciatedObjetById(_connectionId, _methodHeader.ObjectId).InstanciatedObject;

			Type t = o.GetType();
			MemberInfo[] mi = t.FindMembers(MemberTypes.Method, BindingFlags.Instance | BindingFlags.Public, new MemberFilter(MemberInfoFilter), _methodHeader.MethodName);
			if (mi != null && mi.Length > 0)
			{
				MethodInfo mif;
				ParameterInfo[] pi;

				foreach (MemberInfo m in mi)
				{
					if ((mif = m as MethodInfo) != null && mif.ReturnType.Equals(_methodHeader.ReturnedType))
					{
						pi = mif.GetParameters();

						if (pi.Length == _methodHeader.ParametersTypes.ParametersCount)
						{
							if (pi.Length == 0)
								// If there's no argument, actual (sequents tests) implement doesn't work, and must be return.
								return mif;

							int idxParam = 0;
							bool paramsOk = true;

							foreach (ParameterInfo p in pi)
							{
								if (!p.ParameterType.IsAssignableFrom(_methodHeader.ParametersTypes.ParameterType(idxParam)))
								{
									paramsOk = false;
									break;
								}
								idxParam++;
							}

							if (paramsOk)
								return mif;
						}
					}
				}
			}

			return null;
		}

		#endregion Methods calling use.


		#region Management of instanciable types declarations.

		/// <summary>
		/// Tries to find an instanciable type by its name.
		/// </summary>
		/// <param name="_typeName">Type name.</param>
		/// <returns></returns>
		public Type FindInstanciableType(string _typeName)
		{
			if (instanciableType.Count > 0)
			{
				string typeName = _typeName.Trim().ToUpper();

				// First search using full name.
				Type t = instanciableType.Find(delegate(Type ty) { return ty.FullName.ToUpper().Equals(typeName); });

				// Not found using full name, search with only last part of name.
				if (t == null)
				{
					int i = typeName.LastIndexOf('.');

					typeName = typeName.Substring(i + 1);

					t = instanciableType.Find(delegate(Type ty) { return ty.Name.ToUpper().Equals(typeName); });
				}

				return t;
			}

			return null;
		}

		#endregion Mangement of instanciable types declarations.


		#region Objects instance management use.

		/// <summary>
		/// Finds type constructor to instanciate.
		/// </summary>
		/// <param name="_objectDesc">Object descriptor.</param>
		/// <returns></returns>
		public ConstructorInfo FindConstructor(NetworkMessageObjectInstanciation _objectDesc)
		{
			Type t = FindInstanciableType(_objectDesc.TypeName);
			if (t != null)
			{
				ConstructorInfo[] ci = t.GetConstructors();

				if (ci != null && ci.Length > 0)
				{
					foreach (ConstructorInfo c in ci)
					{
						ParameterInfo[] pi = c.GetParameters();

						if (pi.Length == _objectDesc.ConstructorParametersTypes.ParametersCount)
						{
							if (pi.Length == 0)
								// If there's no argument, actual (sequents tests) implement doesn't work, and must be return.
								return c;

							int idxParam = 0;
							bool paramsOk = true;

							foreach (ParameterInfo p in pi)
							{
								if (!p.ParameterType.IsAssignableFrom(_objectDesc.ConstructorParametersTypes.ParameterType(idxParam)))
								{
									paramsOk = false;
									break;
								}
								idxParam++;
							}

							if (paramsOk)
								return c;
						}
					}
				}
			}

			return null;
		}

		#endregion Objects instance management use.


		#region Property calling use.

		/// <summary>
		/// Finds a property of an instance of an instanciated object.
		/// </summary>
		/// <remarks>
		/// Properties must be public and instantiable object must have been declared valid with AddInstanciableType() method.
		/// </remarks>
		/// <param name="_connectionId">Connection id.</param>
		/// <param name="_objectId">Instanciated object id.</param>
		/// <param name="_propertyHeader">Property call header.</param>
		/// <returns></returns>
		public PropertyInfo FindProperty(int _connectionId, int _objectId, NetworkMessagePropertyHeader _propertyHeader)
		{
			object o = InstanciatedObjetById(_connectionId, _objectId).InstanciatedObject;

			Type t = o.GetType();
			MemberInfo[] mi = t.FindMembers(MemberTypes.Property, BindingFlags.Instance | BindingFlags.Public, new MemberFilter(MemberInfoFilter), _propertyHeader.PropertyName);

			if (mi != null && mi.Length > 0)
			{
				PropertyInfo pi;

				foreach (MemberInfo m in mi)
				{
					if ((pi = m as PropertyInfo) != null && pi.PropertyType.Equals(_propertyHeader.PropertyType))
						return pi;
				}
			}

			return null;
		}

		#endregion Property calling use.


		#region Methods call uses.

		/// <summary>
		/// Calls an instance's method.
		/// </summary>
		/// <param name="_connectionId">Connection id.</param>
		/// <param name="_methodHeader">Method header.</param>
		/// <param name="_parametersValues">Parameters' values list.</param>
		/// <returns></returns>
		public object CallMethod(int _connectionId, NetworkMessageMethodHeader _methodHeader, List<NetworkMessageValue> _parametersValues)
		{
			object o = InstanciatedObjetById(_connectionId, _methodHeader.ObjectId).InstanciatedObject;

			MethodInfo mi = FindMethod(_connectionId, _methodHeader);
			if (mi == null)
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherMethodNotFound, _methodHeader.MethodName, _methodHeader.ObjectId, o.GetType().Name));

			object[] parameters = new object[_parametersValues.Count];

			ParameterInfo[] pi = mi.GetParameters();

			for (int iParam = 0; iParam < _methodHeader.ParametersTypes.ParametersCount; iParam++)
			{
				if (!pi[iParam].ParameterType.IsAssignableFrom(_methodHeader.ParametersTypes.ParameterType(iParam)))
					throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherBadTypeForParameterValue, iParam, pi[iParam].Name, _methodHeader.MethodName, _methodHeader.ObjectId));

				parameters[iParam] = _parametersValues[iParam].Value;
			}

			return mi.Invoke(o, parameters);
		}
		#endregion Methods call uses.


		#region Properties call use.

		/// <summary>
		/// Calls an instance's property getter.
		/// </summary>
		/// <param name="_connectionId">Connection id.</param>
		/// <param name="_objectId">Instance object id.</param>
		/// <param name="_propertyHeader">Property header.</param>
		/// <returns></returns>
		public NetworkMessageValue CallPropertyGet(int _connectionId, int _objectId, NetworkMessagePropertyHeader _propertyHeader)
		{
			object o = InstanciatedObjetById(_connectionId, _objectId).InstanciatedObject;

			PropertyInfo pi = FindProperty(_connectionId, _objectId, _propertyHeader);
			if (pi == null)
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherPropertyNotFound, _propertyHeader.PropertyName, _objectId, o.GetType().Name));

			if (pi.CanRead)
			{
				return new NetworkMessageValue( pi.GetValue(o, null) );
			}
			else
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherPropertyWriteOnly, _propertyHeader.PropertyName, _objectId));
		}

		/// <summary>
		/// Calls an instance's property setter.
		/// </summary>
		/// <param name="_connectionId">Connection id.</param>
		/// <param name="_objectId">Instance object id.</param>
		/// <param name="_propertyHeader">Property header.</param>
		/// <param name="_propertyValue">Value to set.</param>
		public void CallPropertySet(int _connectionId, int _objectId, NetworkMessagePropertyHeader _propertyHeader, NetworkMessageValue _propertyValue)
		{
			object o = InstanciatedObjetById(_connectionId, _objectId).InstanciatedObject;

			PropertyInfo pi = FindProperty(_connectionId, _objectId, _propertyHeader);
			if (pi == null)
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherPropertyNotFound, _propertyHeader.PropertyName, _objectId, o.GetType().Name));

			if (_propertyValue.Value == null || pi.PropertyType.IsAssignableFrom(_propertyValue.Value.GetType()))
			{
				if (pi.CanWrite)
					pi.SetValue(o, _propertyValue.Value, null);
				else
					throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherPropertyReadOnly, _propertyHeader.PropertyName, _objectId));
			}
			else
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherBadTypeForPropertyValue, _propertyValue.Value.ToString(), _propertyHeader.PropertyName, _objectId));

		}
		#endregion Properties call use.


		#region Object instance management use.

		/// <summary>
		/// Instanciates an object.
		/// </summary>
		/// <param name="_connectionId">Connection which calls instanciation.</param>
		/// <param name="_objectInstanciation">Instanciated object desription.</param>
		/// <param name="_constructorArgs">Constructor's arguments.</param>
		/// <returns></returns>
		public int InstanciateObject(int _connectionId, NetworkMessageObjectInstanciation _objectInstanciation, object[] _constructorArgs)
		{
			Type type = FindInstanciableType(_objectInstanciation.TypeName);

			object instance = null;

			if (objectInstanciated != null)
			{
				NetworkObjectInstantiationEventArgs e = new NetworkObjectInstantiationEventArgs(listener.ConnectionById(_connectionId), _objectInstanciation.TypeName, type);

				objectInstanciated(this, e);
				if (e.Allow)
				{
					if (e.InstanciatedObject == null)
						type = e.ObjectType;
					else
						instance = e.InstanciatedObject;
				}
				else
					type = null;
			}

			if (instance == null && type == null)
			{
				listener.AddEventToLog(new NetworkEvent(NetworkEventType.ObjectInstanciationRejected, listener.ConnectionById(_connectionId).RemoteIPAdress, NetworkMessageConst.EVENT_UNINSTANCIABLE_OBJECT + _objectInstanciation.TypeName, String.Empty));
				throw new DispatcherException(String.Format(Messages.Dispatcher.DispatcherUninstanciableType, _objectInstanciation.TypeName));
			}

			if (instance == null)
				instance = AppDomain.CurrentDomain.CreateInstanceFromAndUnwrap(Assembly.GetAssembly(type).Location, type.FullName, true, BindingFlags.CreateInstance, null, _constructorArgs, null, null, null);

			instanciatedObjectsCounter += 1;
			NetworkServerInstanciatedObject o = new NetworkServerInstanciatedObject(_connectionId, instanciatedObjectsCounter, instance);
			InstanciatedObjects.Add(o);
			listener.AddEventToLog(new NetworkEvent(NetworkEventType.ObjectInstanciated, listener.ConnectionById(_connectionId).RemoteIPAdress, NetworkMessageConst.EVENT_INSTANCIATED_OBJECT + instance.GetType().Name, String.Empty));

			return o.ObjectId;
		}

		/// <summary>
		/// Releases an instance.
		/// </summary>
		/// <param name="_connectionId">Connection which calls release.</param>
		/// <param name="_objectRelease">Instanciated object release descriptor.</param>
		public void ReleaseObject(int _connectionId, NetworkMessageObjectRelease _objectRelease)
		{
			this.ReleaseObject(_connectionId, _objectRelease.ObjectId);
		}

		/// <summary>
		/// Releases an instance.
		/// </summary>
		/// <param name="_connectionId">Connection which calls release.</param>
		/// <param name="_objectId">Instanciated object id.</param>
		public void ReleaseObject(int _connectionId, int _objectId)
		{
			NetworkServerInstanciatedObject o = InstanciatedObjetById(_connectionId, _objectId);

			if (o != null)
			{
				if (objectReleased != null)
				{
					NetworkObjectReleaseEventArgs e = new NetworkObjectReleaseEventArgs(listener.ConnectionById(_connectionId), o.InstanciatedObject);
					objectReleased(this, e);
				}

				InstanciatedObjects.Remove(o);

				listener.AddEventToLog(new NetworkEvent(NetworkEventType.ObjectReleased, listener.ConnectionById(_connectionId).RemoteIPAdress, NetworkMessageConst.EVENT_RELEASED_OBJECT + o.InstanciatedObject.GetType().Name, String.Empty));
			}
		}

		/// <summary>
		/// Finds an instanciated object by its id handling security scheme (each object can only be used by the connection that instanciates it,
		/// theoricaly, this method can't be used to access an user's object from another).
		/// </summary>
		/// <param name="_connectionId">Object's connection id.</param>
		/// <param name="_objectId">Object id to find.</param>
		/// <returns>The source instanciated object.</returns>
		public NetworkServerInstanciatedObject InstanciatedObjetById(int _connectionId, int _objectId)
		{
			NetworkServerInstanciatedObject o = InstanciatedObjects.Find(delegate(NetworkServerInstanciatedObject o1) { return o1.ObjectId == _objectId; });

			if (o != null)
			{
				if (o.ConnectionId != 0 && o.ConnectionId != _connectionId)
					throw new DispatcherException( String.Format(Messages.Dispatcher.DispatcherInstanciateObjectWrongConnection, _objectId) );

				return o;
			}

			throw new DispatcherException( String.Format(Messages.Dispatcher.DispatcherInstanciatedObjetNotFound, _objectId));
		}
		#endregion Object instance management use.

		
		#region Accessors

		public List<NetworkServerInstanciatedObject> InstanciatedObjects
		{
			get { return instanciatedObjects; }
		}

		public List<Type> InstanciableType
		{
			get { return instanciableType; }
		}

		public NetworkServerListener ServerListener
		{
			get { return listener as NetworkServerListener; }
		}

		/// <summary>
		/// Raised when a client requests an instantiation.
		/// </summary>
		public event NetworkObjectInstanciationEventHandler ObjectInstanciated
		{
			add { objectInstanciated += value; }
			remove { objectInstanciated -= value; }
		}

		/// <summary>
		/// Raised when an object is released.
		/// </summary>
		public event NetworkObjectReleaseEventHandler ObjectReleased
		{
			add { objectReleased += value; }
			remove { objectReleased -= value; }
		}
		#endregion Accessors

		static bool MemberInfoFilter(MemberInfo objMemberInfo, Object objSearch)
		{
			return objMemberInfo.Name.ToUpper().Equals(objSearch.ToString().ToUpper());
		}
	}
}
