/*
 * Two messages that frame a dialog: NetworkMessageDialogBegin carries an integer DialogType, and
 * NetworkMessageDialogAbort carries the Exception that ended the dialog. Each declares its single
 * field in CreateFields. The base constructor runs CreateFields before the typed setter fills the
 * field, and the serialization constructors restore fields through the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
namespace Quatevia.Network
{
    [Serializable]
    public class NetworkMessageDialogBegin : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            Fields.Add(new NetworkMessageField("DialogType", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageDialogBegin(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageDialogBegin(int _dialogType)
            : base("NetworkMessageDialogBegin", Messages.Network.NetworkMessageDialogBeginDescription)
        {
            // This works only because the base constructor has already created the field; without
            // it, FieldByName would return null and the setter would throw.
            DialogType = _dialogType;
        }

        public int DialogType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (int)FieldByName("DialogType").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("DialogType").Value = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string res = base.ToString() + ":";
            // Each Constants.DialogTypes value maps to a label appended after the base text and a
            // colon; any other value appends "InvalidTransaction", for example
            // "…]:InvalidTransaction".
            switch (DialogType)
            {
                case Constants.DialogTypes.MethodCall:
                    res += "TransactionClient2Server";
                    break;
                case Constants.DialogTypes.ObjectRelease:
                    res += "TransactionClient2Server2Client";
                    break;
                case Constants.DialogTypes.ObjetInstanciation:
                    res += "TransactionServer2Client";
                    break;
                case Constants.DialogTypes.PropertyGet:
                    res += "TransactionServer2Client2Server";
                    break;
                case Constants.DialogTypes.PropertySet:
                    res += "TransactionType4";
                    break;
                default:
                    res += "InvalidTransaction";
                    break;
            }
            return res;
        }
    }

    [Serializable]
    public class NetworkMessageDialogAbort : NetworkMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void CreateFields()
        {
            // Starts as null; the exception constructor fills it.
            Fields.Add(new NetworkMessageField("DialogException", null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageDialogAbort(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkMessageDialogAbort(Exception _dialogException)
            : base("NetworkMessageDialogAbort", Messages.Network.NetworkMessageDialogAbortDescription)
        {
            DialogException = _dialogException;
        }


        public Exception DialogException
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The exception is serialized with the message as a field value, so its type must
                // itself be serializable for the message to be sent.
                return (Exception)FieldByName("DialogException").Value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                FieldByName("DialogException").Value = value;
            }
        }
    }
}
