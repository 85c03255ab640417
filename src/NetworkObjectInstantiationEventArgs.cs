/*
 * Event data for a request to create an object on a connection, carrying the requested type name
 * and Type alongside the connection held by the base class. Allow starts as true. Every property
 * has a setter, so a handler holding this instance can change the type, veto through Allow, or
 * supply the created object, which stays null until set.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    public class NetworkObjectInstantiationEventArgs : NetworkConnectionEventArgs
    {
        private string objectTypeName;
        private object instanciatedObject;
        private Type objectType;
        private bool allow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkObjectInstantiationEventArgs(NetworkConnection _connection, string _objectTypeName, Type _objectType): base (_connection)
        {
            // Defaults to true; only a handler setting it to false changes it.
            this.allow = true;
            this.objectTypeName = _objectTypeName;
            this.objectType = _objectType;
        }

        #region Properties
        public string ObjectTypeName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return objectTypeName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { objectTypeName = value; }
        }

        public Type ObjectType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return objectType; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { objectType = value; }
        }

        public object InstanciatedObject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return instanciatedObject; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { instanciatedObject = value; }
        }

        public bool Allow
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return allow; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { allow = value; }
        }
        #endregion
    }
}
