/*
 * Keeps network events in memory and appends them to a CSV file in batches. AddEvent stores each
 * event, flushes once more than 100 unwritten events have built up, then raises EventAdded. When
 * the list reaches 65000 events after a flush, it is cleared and the path moves to a numbered
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quatevia.Tools;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
	/// <summary>
	/// This class allows the developper to manage network logging.
	/// </summary>
    public class NetworkEventLog
    {
        private string logFilePath;
        /// <summary>
        /// Index of the first event not yet written; Flush moves it up to the list count.
        /// </summary>
        private int incrementalOffset;
        /// <summary>
        /// Number of rollovers so far, used as the numeric suffix of the current file name.
        /// </summary>
        private int purgeCount;
        private List<NetworkEvent> events;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkEventLog(string _logFilePath)
        {
            // register log file path
            this.events = new List<NetworkEvent>();
            this.logFilePath = _logFilePath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEvent(NetworkEvent _event)
        {
            // add new event to event list
            events.Add(_event);

            // if events list become large then flush
            if (events.Count > incrementalOffset + 100)
            {
                // Flush fires when the count first exceeds the offset plus 100: with offset 0 at
                // 101 events, then at 202, in steps of 101.
                this.Flush();
            
                // restrict memory consuption, clear events if 65000 str reached
                if(events.Count > 65000-1)
                {
                    // clear log events
                    events.Clear();
                    // Resetting the offset makes the next Flush start at index 0, which writes the
                    // header into the new file. Because flushes happen at multiples of 101, this
                    // branch is first reached at 65044 events (101 times 644).
                    incrementalOffset = 0;
                    // initiate new file purge
                    string extension = Path.GetExtension(this.logFilePath);
                    string directory = Path.GetDirectoryName(this.logFilePath);
                    string filename = Path.GetFileNameWithoutExtension(this.logFilePath);
                    if (purgeCount > 0)
                    {
                        // remove last purge suffix
                        filename = Path.GetFileNameWithoutExtension(filename);
                    }
                    // A path dir\net.csv becomes dir\net.1.csv. On the next rollover the .1 is
                    // stripped first, giving dir\net.2.csv rather than dir\net.1.2.csv.
                    this.logFilePath = Path.Combine(directory, String.Concat(filename, ".", ++purgeCount, extension));
                }
            }

            // event added
            if (this.EventAdded != null)
            {
                // A listener's exception is swallowed, so a failing subscriber cannot stop
                // logging.
                try
                {
                    // send message to abonned listeners
                    this.EventAdded(this, new NetworkListenerLogEventArgs(_event));
                }
                catch 
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Flush()
        {
            // Any IO failure is swallowed. incrementalOffset is then left unchanged, so the same
            // events are tried again on the next Flush.
            StreamWriter writer = null;
            try
            {
                // if directory name does not exist, create it (a bare file name has none)
                string directory = Path.GetDirectoryName(this.logFilePath);
                if (directory != String.Empty && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Appends when the file already exists, so rows from successive flushes build up
                // in one file.
                writer = new StreamWriter(this.logFilePath, File.Exists(this.logFilePath));
                for (int i = incrementalOffset; i < events.Count; i++)
                {
                    // if first event then write the CSV headline
                    if (i == 0)
                    {
                        StringBuilder buffer = new StringBuilder();
                        buffer.Append("From");
                        buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                        buffer.Append("Date");
                        buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                        buffer.Append("Type");
                        buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                        buffer.Append("Object");
                        buffer.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                        buffer.Append("Text");
                        writer.WriteLine(buffer.ToString());
                    }
                    // write all other events
                    writer.WriteLine(events[i].ToStringRow());
                }

                incrementalOffset = events.Count;
                writer.Close();
            }
            catch
            {
                // The file is released even when a write failed; a failing close is swallowed too.
                try
                {
                    if (writer != null)
                        writer.Close();
                }
                catch
                {
                }
            }
        }

        #region Properties

        public List<NetworkEvent> Events
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get 
            { 
                return events; 
            }
        }
        #endregion

        #region Events
        public event NetworkListenerLogEventHandler EventAdded;
        #endregion
	}
}
