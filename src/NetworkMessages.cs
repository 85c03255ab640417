/*
 * Serializable message types for the Quatevia network layer, plus exceptions that record whether
 * they arose on the server or the client. Each message subclasses NetworkMessage and declares its
 * named fields in CreateFields. Its typed properties read and write those fields through
 * FieldByName, so the string keys in both places must match exactly. Each message has a
 * serialization constructor and, usually, a value constructor that passes a type name and a
 * localized description to the base. DelegateResolver fills static delegate fields from metadata
 * tokens in its own assembly.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Quatevia.Tools;

namespace Quatevia.Network
{
	[Serializable()]
	public class NetworkMessageConnectionAbort : NetworkMessage
	{
		protected override void CreateFields()
		{
			// The field is created with a null value, so Exception reads as null until the
			// constructor or setter assigns it.
			Fields.Add(new NetworkMessageField("exception",null));
		}
		public NetworkMessageConnectionAbort(SerializationInfo info, StreamingContext context) : base( info,context)
		{
		}
		public NetworkMessageConnectionAbort(Exception _exception)
			: base("NetworkMessageConnectionAbort", Messages.Network.NetworkMessageConnectionAbortDescription)
		{
			Exception = _exception;
		}

		public Exception Exception
		{
			// The stored value is cast to Exception, so anything else stored under "exception"
			// makes this getter throw.
			get { return (Exception)FieldByName("exception").Value;}
			set { FieldByName("exception").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageDialogEnd : NetworkMessage
	{
		protected override void CreateFields()
		{
			// The result is held as a plain object, so any serializable value can be sent back
			// when a dialog ends.
			Fields.Add(new NetworkMessageField("dialogResult", null));
		}
		public NetworkMessageDialogEnd(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageDialogEnd(object _dialogResult)
			: base("NetworkMessageDialogEnd", Messages.Network.NetworkMessageDialogEndDescription)
		{
			DialogResult = _dialogResult;
		}
		public object DialogResult
		{
			get { return FieldByName("dialogResult").Value; }
			set { FieldByName("dialogResult").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessagePropertyHeader : NetworkMessage
	{
		protected override void CreateFields()
		{
			// All three fields start as null, and the value constructor fills them from a
			// PropertyInfo.
			Fields.Add(new NetworkMessageField("propertyType", null));
			Fields.Add(new NetworkMessageField("propertyName", null));
			Fields.Add(new NetworkMessageField("objectId", null));
		}
		public NetworkMessagePropertyHeader(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessagePropertyHeader(int _objectId, PropertyInfo _propertyInfo)
			: base("NetworkMessagePropertyHeader", Messages.Network.NetworkMessagePropertyHeaderDescription)
		{
			ObjectId = _objectId;
			PropertyType = _propertyInfo.PropertyType;
			PropertyName = _propertyInfo.Name;
		}
		public int ObjectId
		{
			// Unboxing to int throws if the field still holds its null default, so ObjectId must
			// be set before it is read.
			get { return (int)FieldByName("objectId").Value; }
			set { FieldByName("objectId").Value = value; }
		}
		public Type PropertyType
		{
			// The Type object itself is carried, not a type name string.
			get { return (Type)FieldByName("propertyType").Value; }
			set { FieldByName("propertyType").Value = value; }
		}
		public string PropertyName
		{
			get { return (string)FieldByName("propertyName").Value; }
			set { FieldByName("propertyName").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageValue : NetworkMessage
	{
		protected override void CreateFields()
		{
			Fields.Add(new NetworkMessageField("value", null));
		}
		public NetworkMessageValue(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageValue(object _value)
			: base("NetworkMessageValue", Messages.Network.NetworkMessageValueDescription)
		{
			Value = _value;
		}
		public object Value
		{
			get { return FieldByName("value").Value; }
			set { FieldByName("value").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageInstanciatedObjectId : NetworkMessage
	{
		protected override void CreateFields()
		{
			// No value constructor is declared, so this message is built only by deserialization,
			// and ObjectId is assigned afterwards through its setter.
			Fields.Add(new NetworkMessageField("objectId", null));
		}
		public NetworkMessageInstanciatedObjectId(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public int ObjectId
		{
			get { return (int)FieldByName("objectId").Value; }
			set { FieldByName("objectId").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageFileSendBegin : NetworkMessage
	{
		protected override void CreateFields()
		{
			Fields.Add(new NetworkMessageField("sourceFilePath", null));
			// The default here is false rather than null, so IsMessage can be read safely even
			// when it was never set.
			Fields.Add(new NetworkMessageField("isMessage", false));
		}
		public NetworkMessageFileSendBegin(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageFileSendBegin(string _sourceFilePath, bool _isMessage)
			: base("NetworkMessageFileSendBegin", Messages.Network.NetworkMessageFileSendBeginDescription)
		{
			SourceFilePath = _sourceFilePath;
			IsMessage = _isMessage;
		}

		public string SourceFilePath
		{
			get { return (string)FieldByName("sourceFilePath").Value; }
			set { FieldByName("sourceFilePath").Value = value; }
		}
		public bool IsMessage
		{
			get { return (bool)FieldByName("isMessage").Value; }
			set { FieldByName("isMessage").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageFileSendEnd : NetworkMessage
	{
		/// <summary>
		/// No fields are added, so this message carries only its type, name and description.
		/// </summary>
		protected override void CreateFields()
		{
		}
		public NetworkMessageFileSendEnd(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageFileSendEnd()
			: base("NetworkMessageFileSendEnd", Messages.Network.NetworkMessageFileSendEndDescription)
		{
		}
	}

	[Serializable()]
	public class NetworkMessageFileSend : NetworkMessage
	{
		protected override void CreateFields()
		{
			Fields.Add(new NetworkMessageField("buffer", null));
			// BufferLength is stored separately from Buffer, so it can differ from Buffer.Length.
			// For example, a 4096-byte buffer can be sent with a length of 1000.
			Fields.Add(new NetworkMessageField("bufferLength", 0));
		}
		public NetworkMessageFileSend(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageFileSend(byte[] _buffer, int _bufferLength)
			: base("NetworkMessageFileSend", Messages.Network.NetworkMessageFileSendDescription)
		{
			Buffer = _buffer;
			BufferLength = _bufferLength;
		}

		public byte[] Buffer
		{
			get { return (byte[])FieldByName("buffer").Value; }
			set { FieldByName("buffer").Value = value; }
		}
		public int BufferLength
		{
			get { return (int)FieldByName("bufferLength").Value; }
			set { FieldByName("bufferLength").Value = value; }
		}
	}

	[Serializable()]
	public class NetworkMessageCryptography : NetworkMessage
	{
		protected override void CreateFields()
		{
			Fields.Add(new NetworkMessageField("cryptographyKey", null));
		}

		public NetworkMessageCryptography(SerializationInfo info, StreamingContext context) : base(info, context) { }
		/// <summary>
		/// The key travels as a string in the "cryptographyKey" field.
		/// </summary>
		public NetworkMessageCryptography(string _cryptographyKey)
			: base("NetworkMessageCryptography", Messages.Network.NetworkMessageCryptographyDescription)
		{
			CryptographyKey = _cryptographyKey;
		}

		public string CryptographyKey
		{
			get { return (string)FieldByName("cryptographyKey").Value; }
			set { FieldByName("cryptographyKey").Value = value; }
		}
	}
	[Serializable()]
	public class NetworkMessageCryptographyFirstKey : NetworkMessageCryptography
	{
		public NetworkMessageCryptographyFirstKey(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageCryptographyFirstKey(string _CryptographyKey)
			: base(_CryptographyKey)
		{
		}
	}

	[Serializable()]
	public class NetworkMessageCryptographySecondKey : NetworkMessageCryptography
	{
		public NetworkMessageCryptographySecondKey(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageCryptographySecondKey(string _CryptographyKey)
			: base(_CryptographyKey)
		{
		}
	}

	[Serializable()]
	public class NetworkMessageConnectionAutorization : NetworkMessage
	{
		/// <summary>
		/// Has no fields, so the message type itself is the whole signal.
		/// </summary>
		protected override void CreateFields()
		{
		}
		public NetworkMessageConnectionAutorization(SerializationInfo info, StreamingContext context) : base(info, context) { }
		public NetworkMessageConnectionAutorization()
			: base("NetworkMessageConnectionAutorization", Messages.Network.NetworkMessageConnectionAutorizationDescription)
		{
		}
	}

	[Serializable()]
	public class UserException : Exception
	{
		private UserExceptionLocation location;

		/// <summary>
		/// Reads back the location that GetObjectData wrote under the same "Location" key. Renaming
		/// the key on one side only would break deserialization.
		/// </summary>
		public UserException(SerializationInfo info, StreamingContext context) : base(info, context) { location = (UserExceptionLocation)info.GetValue("Location", typeof(UserExceptionLocation)); }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The base call stores the message, inner exception and stack data first, and then the
			// location is added alongside them.
			base.GetObjectData(info, context);
			info.AddValue("Location", location);
		}

		public UserException(string _message)
			: base(_message)
		{
			location = UserExceptionLocation.Unknown;
			// The call walks the stack at construction time, so the location reflects where the
			// exception was created, not where it is later thrown or caught.
			GetStackTrace();
		}


		public UserException(string _message, Exception _innerException)
			: base(_message, _innerException)
		{
			location = UserExceptionLocation.Unknown;
			GetStackTrace();
		}

		/// <summary>
		/// Frames are walked from the innermost outward, and the first declaring type whose name
		/// starts with "server" or "client", ignoring case, decides the location. The innermost
		/// frames belong to UserException and its subclasses, and none of their names start with
		/// either word. For example, a NetworkException created inside a method of a type named
		/// ClientSession gives Location Client. If no frame matches, the location stays Unknown.
		/// </summary>
		private void GetStackTrace()
		{
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
			System.Diagnostics.StackFrame[] stackFrames = stackTrace.GetFrames();
			foreach (System.Diagnostics.StackFrame stackFrame in stackFrames)
			{
				System.Reflection.MethodBase currentMethode = stackFrame.GetMethod();
				if (currentMethode.DeclaringType.Name.ToLower().StartsWith("server"))
				{
					location = UserExceptionLocation.Server;
					return;
				}
				else if (currentMethode.DeclaringType.Name.ToLower().StartsWith("client"))
				{
					location = UserExceptionLocation.Client;
					return;
				}
			}
		}

		/// <summary>
		/// The property is read-only, and the value is fixed by the constructors or by
		/// deserialization.
		/// </summary>
		public UserExceptionLocation Location
		{
			get { return location; }
		}
	}
	[Serializable()]
	public class NetworkException : UserException
	{
		/// <summary>
		/// Adds no state, so the base serialization constructor restores both the message and the
		/// location.
		/// </summary>
		public NetworkException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public NetworkException(string _message)
			: base(_message)
		{
		}
		public NetworkException(string _message, Exception _innerException)
			: base(_message, _innerException)
		{
		}
	}

	[Serializable()]
	public class DispatcherException : UserException
	{
		public DispatcherException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public DispatcherException(string _message)
			: base(_message)
		{
		}
		public DispatcherException(string _message, Exception _innerException)
			: base(_message, _innerException)
		{
		}
	}

	[Serializable()]
	public class BasketException : UserException
	{
		public BasketException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public BasketException(string _message)
			: base(_message)
		{
		}
		public BasketException(string _message, Exception _innerException)
			: base(_message, _innerException)
		{
		}
	}
}
namespace DelegateResolution {
	/// <summary>
	/// Assigns delegate instances to the static fields of a type that is chosen by its metadata
	/// token.
	/// </summary>
	internal class DelegateResolver {
		internal static System.Reflection.Module module;
		static DelegateResolver() {
			// The manifest module is cached once, and every later token lookup resolves against
			// this assembly only.
			module=typeof(DelegateResolver).Assembly.ManifestModule;
		}
		internal static void ResolveDelegates(int typeToken) {
			// Adding 0x02000000 turns the number into a TypeDef metadata token. For example, 5
			// becomes 0x02000005.
			System.Type t=module.ResolveType(0x02000000+typeToken);
			// GetFields returns only the public fields. Each one is paired with a method whose
			// token is the field's own metadata token plus 0x06000000.
			foreach(System.Reflection.FieldInfo f in t.GetFields()) {
				System.Reflection.MethodInfo m=(System.Reflection.MethodInfo)module.ResolveMethod(f.MetadataToken+0x06000000);
				// The delegate is created with t itself as the delegate type. Passing null as the
				// target means every field must be static.
				f.SetValue(null,System.Delegate.CreateDelegate(t,m));
			}
		}
		internal delegate void ObjectHandler(object o);
	}
}
