/*
 * Wraps one socket as a message connection. Objects are serialized with BinaryFormatter,
 * optionally encrypted with RSA, and written as a four-byte length followed by the body. An
 * asynchronous receive loop reads the same framing, decodes each message and either handles
 * protocol messages itself or queues the payload in receptionQueue. Callers push data with Send,
 * which runs InternalSend on their own thread, and pull data with Listen or Flush, which hand
 * queued items one at a time to the DataReceived event. Packets with an Id make the sender wait
 * for a matching acknowledgment, and files travel as begin, chunk and end messages. An RSA key
 * exchange started through EncryptTransmission can switch both ends to encrypted traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Quatevia.Tools;
using System.Runtime.CompilerServices;

namespace Quatevia.Network
{
    /// <summary>
    /// One connection per instance. Dispose only calls Close, so disposing and closing have the
    /// same effect.
    /// </summary>
    public class NetworkConnection :IDisposable
    {
        #region Class variables
        /// <summary>
        /// Identifier given by the creator; it appears in error messages and is exposed through Id.
        /// </summary>
        private int id;
        private Socket socket;
        private string remoteIPAdress;
        /// <summary>
        /// Holds the four-byte length prefix first and then the message body, both written from
        /// offset 0. It is sized Constants.ReceptionBufferSize in the socket constructor and set to
        /// null by SocketShutDown.
        /// </summary>
        private byte[] receptionBuffer;
        /// <summary>
        /// Target of both Encrypt on the send side and Decrypt on the receive side, so its content
        /// is only valid until the next call of either.
        /// </summary>
        private byte[] encryptionBuffer;
        
        /// <summary>
        /// Items that DataSended refused or whose send failed or found the connection down. Nothing
        /// in this class reads them back.
        /// </summary>
        protected List<ISerializable> unsendedQueue = new List<ISerializable>();
        /// <summary>
        /// Items that went through the send path without an exception; a file is added after all
        /// its chunks were sent.
        /// </summary>
        protected List<ISerializable> sendedQueue = new List<ISerializable>();
        protected NetworkConnectionState state = NetworkConnectionState.Listening;
        /// <summary>
        /// Read only by GetDataToSend, which peeks at its head when InternalSend gets null.
        /// </summary>
        protected List<ISerializable> sendQueue = new List<ISerializable>();
        /// <summary>
        /// Hand-off between the receive callback thread, which adds under a lock on this list, and
        /// the thread calling Listen, Flush or a waiting send, which removes.
        /// </summary>
        protected List<object> receptionQueue = new List<object>();
        /// <summary>
        /// Every item already passed to ConnectionDataReceived, in arrival order.
        /// </summary>
        protected List<object> receivedQueue = new List<object>();
        /// <summary>
        /// Set once by Close and never cleared, so a second Close does nothing and InternalListen
        /// stops.
        /// </summary>
        protected bool closing;
        protected bool autorized;
        protected Exception abortException = null;
        /// <summary>
        /// True while an InternalSend holds the send path; other callers spin in DoEvents until it
        /// drops.
        /// </summary>
        protected bool sending;
        /// <summary>
        /// True while a file's chunks are being sent, so the nested InternalSend calls for each
        /// chunk neither wait on nor clear sending.
        /// </summary>
        protected bool sendingFile = false;
        protected bool waitingAsyncSendEnd = false;
    
        /// <summary>
        /// Id of the most recent acknowledgment received. It is overwritten by each one, not kept
        /// as a maximum, and InternalSend compares it with the Id it waits for.
        /// </summary>
        private int lastNetworkAcknowledgment = 0;
        /// <summary>
        /// State of the one incoming file transfer: whether one is running, whether the result is
        /// wrapped as a message value, the sender's path, the local path and the open stream.
        /// </summary>
        private bool receivingFile = false;
        private bool receivingFileAsMessage = false;
        private string receivingFileSourcePath = string.Empty;
        private string receivingFileDestPath = string.Empty;
        private FileStream fileStream = null;
        /// <summary>
        /// Local paths of every file created by ReceiveFile, exposed live through UploadedFiles.
        /// </summary>
        private List<string> uploadedFiles = new List<string>();
        /// <summary>
        /// Shared by every instance. Only this key is used to wrap and unwrap the first key of an
        /// exchange, in the EncryptTransmission setter and in ReadCallback.
        /// </summary>
        internal static RSA publicCryptographyAlgo = new RSA("0x92C9AA7B0BBD22E65176BD067272DBF43AD3484642C890A68283DC27D36F2C3CA1284C3C5AAF361C52BEC6A73EE15641C40D99DB72474C33283A48BC39C5E190BE5A18F743652B297459ED0B3F8C6CB1BD8A4FBACDD7225714AD35DA5BD45944675111698AB10F6E8A204E4F93C0400F96D0F002F8705F5FBB8148C98BFF9041|65537");
        /// <summary>
        /// Set on both ends during an exchange; the second key travels encrypted with it.
        /// </summary>
        private RSA firstCryptographyAlgo = null;
        /// <summary>
        /// When null, traffic is plain; otherwise every message body is encrypted or decrypted with
        /// it. It is replaced only in ReadCallback, after a key message was handled.
        /// </summary>
        private RSA usedCryptographyAlgo = null;
        #endregion

        #region Virtual methods

        /// <summary>
        /// Picks what InternalSend will transmit. A non-null argument is returned unchanged. Null
        /// yields the head of sendQueue without removing it, or null when the queue is empty, in
        /// which case nothing is sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected ISerializable GetDataToSend(ISerializable _dataToSend)  
        {
            ISerializable serializableDataToSend = null;

            if (_dataToSend == null)
            {
                if (this.sendQueue.Count > 0)
                    serializableDataToSend = this.sendQueue[0];
            }
            else
                serializableDataToSend = _dataToSend;
            
            return serializableDataToSend; 
        }

        /// <summary>
        /// Sends one item on the caller's thread and blocks until it is written and, for a packet
        /// with an Id, acknowledged. Failures are not thrown: the item goes to unsendedQueue. A
        /// file is streamed by calling itself again for each protocol packet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void InternalSend(ISerializable _dataToSend)
        {
            // Waiting and taking the flag happen under one lock, so two threads never send at once.
            lock (this.sendQueue)
            {
                // Nested calls made while a file is being sent skip the wait, otherwise they would
                // wait forever on the sending flag their own outer call holds.
                while (!this.sendingFile && this.sending && this.Connected)
                    this.DoEvents();
            
                if (!this.sendingFile) this.sending = true;    
            }
            
            try
            {
                // Resolves a null argument to the head of sendQueue.
                _dataToSend = this.GetDataToSend(_dataToSend);

                if (_dataToSend != null)
                {
                    if (this.Connected)
                    {
                        // The Sending state is shown only for the duration of the send. The saved
                        // state is put back in the finally block, so each send raises StateChanged
                        // twice when the state actually changes.
                        NetworkConnectionState savedState = this.State;
                   
                        try
                        {
                            this.ConnectionStateChange(NetworkConnectionState.Sending);
                
                            // DataSended handlers can veto the item here. With no subscriber the
                            // item is always allowed.
                            if (this.ConnectionDataSended(_dataToSend))
                            {
                                FileInfo fileToSend = null;
                                bool fileAsMessage = false;

                                // A FileInfo is sent as raw content. A FileInfo wrapped in a
                                // NetworkMessageValue is marked so the receiver wraps the rebuilt
                                // file the same way.
                                if (_dataToSend is FileInfo)
                                    fileToSend = (_dataToSend as FileInfo);
                                else if (_dataToSend is NetworkMessageValue && (_dataToSend as NetworkMessageValue).Value is FileInfo)
                                {
                                    fileToSend = (_dataToSend as NetworkMessageValue).Value as FileInfo;
                                    fileAsMessage = true;
                                }

                                if (fileToSend != null)
                                {
                                    FileStream fs = File.OpenRead(fileToSend.FullName);
                                    // Set after the outer call already holds sending, so the
                                    // nested calls below pass straight through the wait loop.
                                    this.sendingFile = true;
                                
                                    try
                                    {
                                        byte[] buffer = new byte[Constants.FileTransfertBufferSize];
                                        int readedBytes = 0;

                                        // Each part of the file goes out as a NetworkPacket. If
                                        // its Id is above zero, every chunk waits for its
                                        // acknowledgment before the next is read.
                                        this.InternalSend(new NetworkPacket(new NetworkMessageFileSendBegin(fileToSend.FullName, fileAsMessage))); 
                                        while ((readedBytes = fs.Read(buffer, 0, buffer.Length)) > 0)
                                            this.InternalSend(new NetworkPacket(new NetworkMessageFileSend(buffer, readedBytes)));
                                        this.InternalSend(new NetworkPacket(new NetworkMessageFileSendEnd()));
                                    }
                                    finally
                                    {
                                        // Cleared before the outer finally runs, so that finally
                                        // releases the sending flag.
                                        this.sendingFile = false;
                                        fs.Close();
                                    }
                                }
                                else
                                {
                                    // Only NetworkPacket items carry an Id. Anything else gets 0
                                    // and is not acknowledged.
                                    int packetId = _dataToSend is NetworkPacket ?  ((NetworkPacket)_dataToSend).Id : 0;
                                    MemoryStream ms = new MemoryStream();
                                    BinaryFormatter bf = new BinaryFormatter();

                                    bf.Serialize(ms, _dataToSend);
                                    byte[] buffer = ms.ToArray();
                                    ms.Close();

                                    byte[] dataToSend;
                                    int dataLength;

                                    // Without an algorithm the serialized bytes go out as they
                                    // are. With one, the ciphertext written into encryptionBuffer
                                    // and its returned length are sent instead.
                                    if (this.usedCryptographyAlgo == null)
                                    {
                                        dataToSend = buffer;
                                        dataLength = buffer.Length;
                                    }
                                    else
                                    {
                                        dataToSend = this.encryptionBuffer;
                                        dataLength = this.usedCryptographyAlgo.Encrypt(buffer, 0, buffer.Length, this.encryptionBuffer);
                                    }
                                                                                                         
                                    // The message's length goes first, so the other end reads it whole.
                                    socket.Send(BitConverter.GetBytes(dataLength));
                                    socket.Send(dataToSend, dataLength, SocketFlags.None);
                    
                                    // Waits for the peer's acknowledgment, which ReadCallback
                                    // records in lastNetworkAcknowledgment. For example, sending
                                    // packet 7 while the last acknowledgment was 5 loops until an
                                    // acknowledgment with Id 7 or more arrives or the link drops.
                                    // Queued received items are dispatched meanwhile, so
                                    // DataReceived handlers can run inside a send.
                                    if (packetId > 0)
                                    {
                                        while (this.Connected && this.lastNetworkAcknowledgment < packetId)
                                        {
                                            this.DoEvents();
                                            this.InternalReceive();
                                        }
                                    }             
                                }
                                this.sendedQueue.Add(_dataToSend);
                            }
                            else
                                this.unsendedQueue.Add(_dataToSend);
                        }
                        catch(System.Exception ex)
                        {
                            // Any exception, including a file that cannot be opened or a socket
                            // error, is swallowed here and the item is kept in unsendedQueue.
                            this.unsendedQueue.Add(_dataToSend);
                        }
                        finally
                        {
                            this.ConnectionStateChange(savedState);
                        }
                    }
                    else
                        this.unsendedQueue.Add(_dataToSend);
                }
                }
            finally
            {
                // Released only by the call that took the flag; nested file-chunk calls leave it
                // to the outer call.
                if (!this.sendingFile) this.sending = false;
            }
        }
        
        /// <summary>
        /// Completion callback of the asynchronous receive, run on the thread that completes it
        /// rather than on a caller's thread. It reads one framed message, decodes it, handles
        /// acknowledgment, authorization, key and file messages itself, queues the rest, and then
        /// starts the next four-byte receive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ReadCallback(IAsyncResult ar)
        {
            if (this.Connected)
            {
                try
                {
                    object receivedObject = null;
                    int bytesRead = 0;

                    try
                    {
                        // The asynchronous read asked for up to four bytes. Zero bytes means the
                        // peer closed the socket.
                        bytesRead = this.socket.EndReceive(ar);
                        if (bytesRead == 0)
                        {
                            // Le socket est mort, il faut fermer la connexion
                            this.Close();
                            return;    
                        }
                        // The first read brings the message's length; the rest of it and then the
                        // whole message are read before the message is taken.
                        this.ReceiveAll(bytesRead, 4 - bytesRead);
                        // The first four bytes give the body length. For example, if 3 bytes
                        // arrived, ReceiveAll(3, 1) completes the prefix, then ReceiveAll(0,
                        // length) overwrites the buffer with the body from offset 0.
                        bytesRead = BitConverter.ToInt32(this.ReceptionBuffer, 0);
                        this.ReceiveAll(0, bytesRead);
                    }
                    catch 
                    {
                        // Any receive failure, including a connection closed mid-message, drops
                        // this message silently; the finally block below still starts the next
                        // receive if the socket is connected.
                        bytesRead = 0;
                    }

                    if ((bytesRead > 0 || receivedObject != null))
                    {
                        if (receivedObject == null)
                        {
                            lock (this.ReceptionBuffer)
                            {
                                byte[] dataReceived = null;

                                // bytesRead becomes the plaintext length when decrypting, so the
                                // stream below covers only the decoded bytes.
                                if (this.usedCryptographyAlgo == null)
                                    dataReceived = this.ReceptionBuffer;
                                else
                                {
                                    dataReceived = this.encryptionBuffer;
                                    bytesRead = this.usedCryptographyAlgo.Decrypt(this.ReceptionBuffer, 0, bytesRead, this.encryptionBuffer);
                                }

                                MemoryStream ms = new MemoryStream(dataReceived, 0, bytesRead, false);
                                BinaryFormatter bf = new BinaryFormatter();
                                
                                try{
                                    receivedObject = bf.Deserialize(ms);
                                }
                                catch(Exception ex)
                                {
                                    // A body that cannot be deserialized is reported to the peer
                                    // as a NetworkMessageValue holding a NetworkException. If the
                                    // peer does not handle it, its ConnectionDataReceived aborts
                                    // that connection with this exception. The return still runs
                                    // the outer finally, so receiving goes on.
                                    this.Send(new NetworkMessageValue(new NetworkException(bytesRead.ToString() + " bytes dcrits, message corrompu : " + string.Format("[{0}]", ex.Message), ex)));
                                    return;
                                }
                                
                                ms.Close();
                            }
                        }
                        
                        // Acknowledgments are consumed here and never reach receptionQueue.
                        if (receivedObject is NetworkPacketAcknowledgment)
                            this.lastNetworkAcknowledgment = (receivedObject as NetworkPacketAcknowledgment).Id;
                        else
                        {
                            int packetId = 0;
                            RSA newRsa = null;

                            // A packet is unwrapped so its content is handled like a bare message,
                            // and its Id is kept so an acknowledgment is sent in the finally
                            // block.
                            if (receivedObject is NetworkPacket)
                            {
                                NetworkPacket packet = (receivedObject as NetworkPacket);

                                packetId = packet.Id;
                                receivedObject = packet.Content;
                            }

                            try
                            {
                                if (receivedObject is NetworkMessageConnectionAutorization)
                                    this.autorized = true;
                                else if (receivedObject is NetworkMessageCryptographyFirstKey)
                                {
                                    // Responding side of the key exchange. The incoming key is
                                    // unwrapped with the shared static algorithm, a fresh RSA is
                                    // made, and its public key is sent back encrypted with the
                                    // received key.
                                    string firstKeyPassPhrase = publicCryptographyAlgo.Decrypt(((NetworkMessageCryptographyFirstKey)receivedObject).CryptographyKey);
                                    
                                    this.firstCryptographyAlgo = new RSA(firstKeyPassPhrase);
                                    newRsa = new RSA();
                                    // Sent directly and not as a packet, so no acknowledgment is
                                    // awaited, and it goes out under the algorithm still in use,
                                    // because newRsa is only installed in the finally block.
                                    this.InternalSend(new NetworkMessageCryptographySecondKey(this.firstCryptographyAlgo.Encrypt(newRsa.PublicKey)));
                                }
                                else if (receivedObject is NetworkMessageCryptographySecondKey)
                                {
                                    // Initiating side: the second key can only be read if this end
                                    // started the exchange and still holds its first key;
                                    // otherwise the message is ignored.
                                    if (this.firstCryptographyAlgo != null)
                                        newRsa = new RSA(this.firstCryptographyAlgo.Decrypt(((NetworkMessageCryptographySecondKey)receivedObject).CryptographyKey));
                                }
                                else if (receivedObject is NetworkMessageFileSendBegin)
                                    this.BeginReceiveFile((receivedObject as NetworkMessageFileSendBegin).SourceFilePath, (receivedObject as NetworkMessageFileSendBegin).IsMessage);
                                else if (receivedObject is NetworkMessageFileSendEnd)
                                {
                                    // Closes the rebuilt file and queues it as a FileInfo, wrapped
                                    // in a NetworkMessageValue when the sender marked it as a
                                    // message.
                                    FileInfo fileReceived = new FileInfo(this.EndReceiveFile());
                                 
                                    if (this.receivingFileAsMessage)
                                        this.AssigneReceivedData(new NetworkMessageValue(fileReceived));
                                    else
                                        this.AssigneReceivedData(fileReceived);
                                }
                                else if (receivedObject is NetworkMessageFileSend)
                                    this.ReceiveFile((receivedObject as NetworkMessageFileSend).Buffer, (receivedObject as NetworkMessageFileSend).BufferLength);
                                else
                                    this.AssigneReceivedData(receivedObject);
                            }
                            finally
                            {                        
                                // The acknowledgment is sent even if handling threw, and before
                                // the algorithm switch below, so it still uses the previous
                                // encryption.
                                if (packetId > 0)
                                   this.Send(new NetworkPacketAcknowledgment(packetId));

                                // The new algorithm takes effect only from the next message on, on
                                // both sending and receiving.
                                if (newRsa != null)
                                    this.usedCryptographyAlgo = newRsa;
                            }
                        }
                    }
                }
                finally
                {
                    if (this.Connected)
                    {
                        try
                        {
                            // Re-arms the four-byte length read. Errors here are ignored, which
                            // ends the receive loop.
                            this.socket.BeginReceive(this.ReceptionBuffer, 0, 4, SocketFlags.None, new AsyncCallback(this.ReadCallback), this);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Queues a decoded item for the next InternalReceive, under the same lock that
        /// InternalReceive uses to take items.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AssigneReceivedData(object _data)
        {
            lock (this.receptionQueue)
                this.receptionQueue.Add(_data);
        }

        /// <summary>
        /// Blocking read that loops until exactly _count bytes land in ReceptionBuffer from
        /// _offset. For example, with _count 10, reads of 6 and then 4 bytes end the loop. A read
        /// of 0 means the peer closed and raises a NetworkException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReceiveAll(int _offset, int _count)
        {
            for (int received; _count > 0; _offset += received, _count -= received)
                if ((received = this.socket.Receive(this.ReceptionBuffer, _offset, _count, SocketFlags.None)) == 0)
                    throw new NetworkException("Connection closed in the middle of a message");
        }
        
        /// <summary>
        /// Dispatches at most one queued item, oldest first. Items the handlers do not mark as
        /// handled end up aborting the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void InternalReceive()
        {
            
            object _data = null;

            // Taken under the lock the receive callback adds under; handled outside it.
            lock (this.receptionQueue)
            {
                if (this.receptionQueue.Count > 0)
                {
                    _data = this.receptionQueue[0];
        
                    this.receptionQueue.RemoveAt(0);
                }
            }

            if (_data != null)
            {
                // Runs DataReceived and the abort, shutdown and unhandled rules before the item is
                // recorded in receivedQueue.
                this.ConnectionDataReceived(_data);
                this.receivedQueue.Add(_data);
            }
        }
        
        /// <summary>
        /// Does nothing once closing or disconnected. Otherwise it marks the state Listening and
        /// dispatches one queued item, so callers must poll it to drain the queue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void InternalListen()
        {
            if (!this.closing && this.Connected)
            {
                this.ConnectionStateChange(NetworkConnectionState.Listening);
                this.InternalReceive();
            }
        }

        /// <summary>
        /// Starts an incoming transfer and returns the local path the file will get. The file
        /// itself is created on the first chunk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected string BeginReceiveFile(string _sourceFilePath, bool _isMessage)
        {
            this.receivingFile = true;
            this.receivingFileAsMessage = _isMessage;

            this.receivingFileSourcePath = _sourceFilePath;

            // GetTempFileName creates an empty unique file; it is deleted and replaced by a
            // directory of the same name, so each transfer gets its own folder. For example, a
            // source path ending in report.pdf is rebuilt as that folder plus "\report.pdf".
            string tmpDir = Path.GetTempFileName();

            File.Delete(tmpDir);
            Directory.CreateDirectory(tmpDir);
            this.receivingFileDestPath = tmpDir + "\\" + Path.GetFileName(_sourceFilePath);

            return this.receivingFileDestPath;
        }

        /// <summary>
        /// Appends one chunk to the file being received and flushes it to disk. On the first chunk
        /// it creates the file and records its path in uploadedFiles. Any I/O error is rethrown as
        /// a NetworkException naming the source file. Outside a transfer it throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ReceiveFile(byte[] _buffer, int _length)
        {            
            if (this.receivingFile)
            {
                try
                {
                    if (this.fileStream == null)
                    {
                        this.fileStream = File.Create(this.receivingFileDestPath);
                        this.uploadedFiles.Add(this.receivingFileDestPath);
                    }

                    this.fileStream.Write(_buffer, 0, _length);
                    this.fileStream.Flush();
                }
                catch (System.Exception ex)
                {
                    throw new NetworkException(string.Format("File upload error [{0}] --> [{1}]", Path.GetFileName(receivingFileSourcePath), ex.Message), ex);
                }
            }
            else
                throw new NetworkException("Any file is beeing send");   
        }

        /// <summary>
        /// Closes the received file and returns its local path. The receiving flag is cleared in
        /// the finally block even when closing fails, so the next begin message starts fresh.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected string EndReceiveFile()
        {
            if (this.receivingFile)
            {
                try
                {
                    // An empty file sends no chunk, so its copy is created here.
                    if (this.fileStream == null)
                        this.ReceiveFile(new byte[0], 0);

                    if (this.fileStream != null)
                    {
                        try
                        {
                            this.fileStream.Close();
                            this.fileStream = null;

                            return this.receivingFileDestPath;
                        }
                        catch (System.Exception ex)
                        {
                            throw new NetworkException(string.Format("File upload error [{0}] --> [{1}]", Path.GetFileName(receivingFileSourcePath), ex.Message), ex);
                        }
                    }
                    else
                       throw new NetworkException(string.Format("Any file has been created [{0}", Path.GetFileName(receivingFileSourcePath)));
                }
                finally
                {
                    this.receivingFile = false;
                }
            }
            else
                throw new NetworkException("Any file is beeing send");   
        }

        #endregion

        #region Virtual events

        /// <summary>
        /// Every state change passes through here and then DoConnectionStateChange, which
        /// subclasses can override.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ConnectionStateChange(NetworkConnectionState _state)
        {
            this.DoConnectionStateChange(_state);
        }
     
        /// <summary>
        /// StateChanged is raised only when the state actually differs, so setting the same state
        /// twice raises it once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
	    protected virtual void DoConnectionStateChange(NetworkConnectionState _state)
        {
            if (_state != this.state)
            {
                this.state = _state;
                
                if (StateChanged != null)
                    StateChanged(this, new NetworkConnectionEventArgs(this));
            }
        }
  
        /// <summary>
        /// Runs the DataReceived handlers, then applies the connection rules. An abort message
        /// aborts with its exception, a shutdown message closes, and any other item the handlers
        /// did not mark as handled aborts the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
	    protected virtual bool ConnectionDataReceived(object receivedData)
        {          
            bool handled = this.DoDataReceived(receivedData);

            if (receivedData is NetworkMessageConnectionAbort)
                this.Abort(((NetworkMessageConnectionAbort)receivedData).Exception);
            else if(receivedData is NetworkMessageConnectionShutdown)
                this.Close();
            else if (!handled)
            {
                // An unhandled exception sent by the peer, such as the deserialization report from
                // ReadCallback, becomes the abort reason; any other unhandled type aborts with a
                // message naming the type and this connection's Id.
                if (receivedData is NetworkMessageValue && (receivedData as NetworkMessageValue).Value is Exception)
                    this.Abort((receivedData as NetworkMessageValue).Value as Exception);
                else
                    this.Abort(new NetworkException(string.Format("[Message type : {0}] Unhandled data received on client n°{1}  !", receivedData.GetType().Name, this.Id)));
            }
            
            return handled;
        }

        /// <summary>
        /// With no subscriber the result is false, so every plain data item then aborts the
        /// connection in ConnectionDataReceived.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool DoDataReceived(object receivedData)
        {
            if(DataReceived != null)
            {
                NetworkDataReceivedEventArgs dataReceived = new NetworkDataReceivedEventArgs(this, receivedData);

                DataReceived(this, dataReceived);

                return dataReceived.Handled;
            }
            
            return false;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool ConnectionDataSended(object sendedData)
        {
            return this.DoDataSended(sendedData);
        }
        
        /// <summary>
        /// Returns the Allow flag set by the DataSended handlers. With no subscriber every item is
        /// allowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool DoDataSended(object sendedData)
        {
            if (DataSended != null)
            {
                NetworkDataSendedEventArgs dataSend = new NetworkDataSendedEventArgs(this, sendedData);

                DataSended(this, dataSend);

                return dataSend.Allow;
            }
            
            return true;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Takes an already connected socket, records "address:port" of the remote end and starts
        /// the first four-byte asynchronous receive, so data can arrive as soon as the object
        /// exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection(int _id, Socket _socket)
        {
            this.receptionBuffer = new byte[Constants.ReceptionBufferSize];
            this.encryptionBuffer = new byte[Constants.ReceptionBufferSize];
            this.id = _id;
            this.socket = _socket;
            IPEndPoint ipEndPoint = (IPEndPoint)_socket.RemoteEndPoint;
            this.remoteIPAdress = ipEndPoint.Address.ToString() + ":" + ipEndPoint.Port.ToString();
            // Started last, after the buffers exist, because ReadCallback writes into
            // ReceptionBuffer.
            this.Socket.BeginReceive(this.ReceptionBuffer, 0, 4, SocketFlags.None, new AsyncCallback(this.ReadCallback), this);
        }
        
        /// <summary>
        /// Builds a connection with no socket that only carries an address and an exception.
        /// Connected is false, so Send throws and Listen and Flush do nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkConnection(int _id, string _address, Exception _exception)
        {
            this.id = _id;
            this.socket = null;
            this.abortException = _exception;
            this.remoteIPAdress = _address;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Public entry for polling: each call dispatches at most one received item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Listen()
        {
            this.InternalListen();    
        }

        /// <summary>
        /// Shuts the socket down in both directions and closes it, adding Disconnect only when
        /// Library reports Windows 7. The buffers are dropped only if the socket was still
        /// connected, but the socket field is cleared in every case, so Connected is false
        /// afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketShutDown()
        {
            if (this.socket != null && this.socket.Connected)
            {
                if (Library.GetSystemVersion() == WindowsVersion.Windows7)
                    this.socket.Disconnect(false);

                this.socket.Shutdown(SocketShutdown.Both);
                this.socket.Close();

                this.receptionBuffer = null;
                this.encryptionBuffer = null;
            }
            this.socket = null;  
        }
        
        /// <summary>
        /// Runs once: the closing flag and the Closed state stop later calls. Closed is raised
        /// before the socket is shut, then the state becomes Closed and StateChanged fires.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Close()
        {
            if (this.State != NetworkConnectionState.Closed && !this.closing)
            {
                this.closing = true;
                if (Closed != null)
                    Closed(this, new NetworkConnectionEventArgs(this));

                this.SocketShutDown();
                this.ConnectionStateChange(NetworkConnectionState.Closed);                
            }
        }

        /// <summary>
        /// Records the reason before closing. On an already closed connection the reason is still
        /// replaced, though Close then does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Abort(Exception ex)
        {
            this.abortException = ex;
            this.Close();
        }

        /// <summary>
        /// Null is ignored and a disconnected connection throws. Otherwise the item is sent
        /// synchronously on the caller's thread and any send failure lands in unsendedQueue instead
        /// of being thrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Send(ISerializable _dataToSend)
        {
            if (_dataToSend != null)
            {
                if (!this.Connected)
                    throw new NetworkException(string.Format("Client with id {0} is not connected !", this.id));

                this.InternalSend(_dataToSend);
            }
        }

        /// <summary>
        /// Dispatches queued items until the queue is empty or the connection drops. A handler that
        /// aborts the connection stops the loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Flush()
        {
            while (this.Connected && this.receptionQueue.Count > 0)
                this.InternalReceive();
        }
        /// <summary>
        /// Pauses 1 ms; used as the wait step in the busy loops of the send path and the key
        /// exchange.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEvents()
        {
            System.Threading.Thread.Sleep(1);
        }
        #endregion

        #region Public properties
        public Socket Socket
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
             get
            {                
                return this.socket;
            }
        }
    
        public int Id
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.id;
            }
        }

        public byte[] ReceptionBuffer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.receptionBuffer;
            }
        }

        public string RemoteIPAdress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {                
                return this.remoteIPAdress;
            }
        }

        public NetworkConnectionState State
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return state;
            }
        }

        public bool Autorized
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.autorized;
            }
        }

        /// <summary>
        /// False after Close, after SocketShutDown cleared the socket, for the socket-less
        /// constructor, or when the socket itself reports it is not connected.
        /// </summary>
        public bool Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.State != NetworkConnectionState.Closed && this.socket != null && this.socket.Connected;
            }
        }

        public System.Exception AbortException
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.abortException;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes by callers are seen here.
        /// </summary>
        public List<string> UploadedFiles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.uploadedFiles;
            }
        }

        /// <summary>
        /// Reading tells whether an algorithm is in use. Setting true runs the initiating side of
        /// the key exchange and waits for ReadCallback to install the new algorithm. Setting false
        /// is refused once encryption is on and does nothing otherwise.
        /// </summary>
        public bool EncryptTransmission
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return (this.usedCryptographyAlgo != null);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value)
                {
                    RSA previousCryptographyAlgo = this.usedCryptographyAlgo;

                    this.firstCryptographyAlgo = new RSA();
                    // The new first key is wrapped with the shared static algorithm, the only key
                    // the peer can use to read it.
                    this.InternalSend(new NetworkMessageCryptographyFirstKey(publicCryptographyAlgo.Encrypt(this.firstCryptographyAlgo.PublicKey)));

                    // The wait ends when usedCryptographyAlgo changes, when the link drops, or
                    // after 5 seconds, in which case the setter returns without error and the old
                    // setting stays. Setting true again while encrypted starts a new exchange,
                    // because the check compares with the algorithm in use before the call.
                    DateTime start = DateTime.Now;
                    
                    while (this.usedCryptographyAlgo == previousCryptographyAlgo && this.Connected)
                    {
                        if(DateTime.Now.Subtract(start).TotalSeconds >= 5)
                            return;
                        
                        // Queued received items are dispatched during the wait, so DataReceived
                        // handlers can run inside this setter.
                        this.InternalReceive();
                        this.DoEvents();
                    }
                }
                else if(this.usedCryptographyAlgo != null)
                    throw new NetworkException("Deencryption is forbidden during a network connection");
            }

        }
        #endregion

        #region Public events

        /// <summary>
        /// DataReceived decides through Handled whether an item is accepted, and DataSended decides
        /// through Allow whether an item is sent.
        /// </summary>
        public event NetworkReceptionEventHandler DataReceived;
        public event NetworkEmissionEventHandler DataSended;
        public event NetworkConnectionClosedEventHandler Closed;
        public event NetworkConnectionStateChangedEventHandler StateChanged;
        
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            this.Close();
        }
    }
}
