/*
 * Records one network event (its type, source address, a description of the object concerned, free
 * text, and the local time of creation) and renders it as text. ToString gives a readable one-line
 * form without the free text. ToStringRow gives a five-column CSV row in From, Date, Type, Object,
 * Text order, the layout NetworkEventLog writes under its header. Both turn line breaks into
 * spaces so each event stays on one line.
 */
using System;
using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    /// <summary>
    /// This class allows to notify an event to managing object.
    /// </summary>
    public class NetworkEvent
    {
        public const string newCRLF = " ";

        #region Fields
        private NetworkEventType eventType;
        private string eventDesc;
        private string eventText;
        private string eventAddress;
        private DateTime eventDate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkEvent(NetworkEventType _eventType, string _ipAddress, object _eventObject, string _eventText)
        {
            // This is local time taken when the event is constructed, not when it is logged or
            // written.
            this.eventDate = DateTime.Now;

            // update fields values
            this.eventType = _eventType;
            this.eventAddress = _ipAddress;
            // _eventObject must not be null, because ToString is called on it here. Its text is
            // captured now, so later changes to the object do not show in the event.
            this.eventDesc = _eventObject.ToString();
            this.eventText = _eventText;
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            // include the net address
            if (eventAddress != String.Empty)
            {
                buffer.Append(" [");
                buffer.Append(eventAddress);
                buffer.Append("] ");
            }

            // include the date
            buffer.Append(" [");
            // eventDate.ToString() follows the current culture, unlike the fixed layout of the
            // EventDate property.
            buffer.Append(eventDate.ToString());
            buffer.Append("] ");

            // include the type of event
            buffer.Append(this.EventTypeText);

            // include the details
            if (eventDesc != String.Empty)
            {
                buffer.Append(" for object ");
                buffer.Append(eventDesc);
            }

            // %0A is the URL-encoded line feed. Replacing \r\n before the lone \r and \n turns a
            // CRLF pair into a single space, so "a\r\nb" becomes "a b" rather than "a  b".
            return buffer.ToString().Replace("%0A", " ").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToStringRow()
        {
            // Each field has the current culture's list separator replaced by a space before the
            // separator is appended, so the row always has five columns. With "," as the
            // separator, a description "Foo, Bar" is written as "Foo  Bar". eventAddress and
            // eventText must be non-null here, since Replace is called on them.
            StringBuilder buffer = new StringBuilder();
            
            // include the net address
            buffer.Append(eventAddress.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " "));
            buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            // include the date
            buffer.Append(eventDate.ToString().Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " "));
            buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            // include the type of event
            buffer.Append(this.EventTypeText.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " "));
            buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            // include the details
            buffer.Append(eventDesc.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " "));
            buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            // include the text
            buffer.Append(eventText.Replace(CultureInfo.CurrentCulture.TextInfo.ListSeparator, " "));

            return buffer.ToString().Replace("%0A", " ").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        }

        #region Properties
        public NetworkEventType EventType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            { 
                return eventType; 
            }
        }

        public string EventTypeText
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                // Any value not listed here falls to the default label.
                switch (eventType)
                {
                    case NetworkEventType.ConnectionOpened:
                        return "Connection opened";

                    case NetworkEventType.ConnectionRejected:
                        return "Connection rejected";

                    case NetworkEventType.ConnectionClosed:
                        return "Connection closed";

                    case NetworkEventType.ListenerOpened:
                        return "Listener opened";

                    case NetworkEventType.ListenerClosed:
                        return "Listener closed";

                    case NetworkEventType.Exception:
                        return "Exception trapped";

                    case NetworkEventType.DataReceived:
                        return "Data received";

                    case NetworkEventType.DataSent:
                        return "Data sent";

                    case NetworkEventType.ObjectInstanciated:
                        return "Object instanciated";

                    case NetworkEventType.ObjectReleased:
                        return "Object released";

                    default:
                        return "Unmanaged event type";
                }
            }
        }

        public string EventDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                // Builds a fixed day/month/year hour:minute:second form on a 24-hour clock,
                // whatever the culture. Each part is zero-padded to two digits, so a day of 5
                // gives "05" and a minute of 7 gives "07", while four-digit years are left
                // unchanged.
                StringBuilder buffer = new StringBuilder();

                buffer.Append(eventDate.Day.ToString().PadLeft(2, '0'));
                buffer.Append('/');
                buffer.Append(eventDate.Month.ToString().PadLeft(2, '0'));
                buffer.Append('/');
                buffer.Append(eventDate.Year.ToString().PadLeft(2, '0'));
                buffer.Append(' ');
                buffer.Append(eventDate.Hour.ToString().PadLeft(2, '0'));
                buffer.Append(':');
                buffer.Append(eventDate.Minute.ToString().PadLeft(2, '0'));
                buffer.Append(':');
                buffer.Append(eventDate.Second.ToString().PadLeft(2, '0'));

                return buffer.ToString();
            }
        }

        public string EventDesc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            { 
                return eventDesc; 
            }
        }

        public string EventAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            {
                return eventAddress;
            }
            
        }
        #endregion
    }
}
