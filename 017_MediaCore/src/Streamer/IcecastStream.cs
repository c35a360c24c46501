/*
 * Sends bytes read from an input stream to an Icecast-style server as a source client over a raw
 * TCP connection. Run, executed by the BaseRunnable base, first connects with a SOURCE request
 * that carries Basic credentials. It then keeps filling a buffer from the input and writing it to
 * the socket until IsRunning turns false, and finally disconnects. ConnectionStatus and
 * IsStreaming report progress through PropertyChanged, which is raised only when a value actually
 * changes. ServerHost, ServerPort, MountName, Password, UserAgent and ContentType must be set
 * before Run starts, because Connect reads them once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using MediaCommon.Streamer;

namespace MediaCore.Streamer
{
    public class IcecastStream : BaseRunnable, INotifyPropertyChanged
    {
        /// <summary>
        /// Only Run counts this. It resets to zero at each start and grows by the length of each
        /// buffer written.
        /// </summary>
        private long bytesSent;
        private readonly Stream inputStream;
        private BufferedNetworkStream netStream;
        private TcpClient netClient;

        private ConnectionStatus connectionStatus;
        private bool isStreaming;
    
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// BufferSize defaults to 8192 bytes and is read once, when Run allocates its buffer, so a
        /// change made during a run waits for the next run. A 15 second Timeout is set, and
        /// TimeoutElapsed is routed to HandleTimeout, which stops the runnable.
        /// </summary>
        public IcecastStream(Stream inputStream)
        {
            BufferSize = 8192;

            this.inputStream = inputStream;
            
            Timeout = new TimeSpan(0, 0, 15);
            TimeoutElapsed += HandleTimeout;
        }
   
        #region Properties

        public long BytesSent
        {
            get
            {
               return bytesSent; 
            }
        }

        public UInt32 BufferSize
        {
            get;
            set;
        }

        public String ContentType{ get; set;}

        public ConnectionStatus ConnectionStatus
        {
            get
            {
                return connectionStatus;
            }
            set
            {
                if(connectionStatus == value)
                {
                    return;
                }

                connectionStatus = value;

                OnPropertyChanged("ConnectionStatus");
            }
        }

        public Boolean IsStreaming
        {
            get
            {
                return isStreaming;
            }
            private set
            {
                if (isStreaming == value)
                {
                    return;
                }

                isStreaming = value;

                OnPropertyChanged("IsStreaming");
            }
        }

        /// <summary>
        /// Stored in the base Name and used as the request path. For example, mount 'live' gives
        /// 'SOURCE /live HTTP/1.1'.
        /// </summary>
        public String MountName
        {
            get
            {
                return Name;
            }
            set
            {
                Name = value;
            }
        }

        public String UserAgent { get; set;}

        public String ServerHost { get; set;}

        public Int32 ServerPort { get; set; }

        public String Password {get; set;}

        #endregion

        #region Methods
      
        /// <summary>
        /// Returns true only when the server's first response line contains '200 OK'. Any other
        /// line sets InitializationError and returns false. Socket failures in the TcpClient
        /// constructor, the write or the read propagate to the catch in Run.
        /// </summary>
        private Boolean Connect()
        {
            Logger.LogMessage(String.Format("Trying to connect to {0}:{1}", ServerHost, ServerPort), LogMessageType.Info);
          
            ConnectionStatus = ConnectionStatus.Initializing;

            netClient = new TcpClient(ServerHost, ServerPort);
            netStream = new BufferedNetworkStream(netClient.GetStream()) {
                                                                            ReadTimeout = 15000, 
                                                                            WriteTimeout = 15000
                                                                         };
             
            var sourceMssg = new StringBuilder();
            sourceMssg.AppendFormat("SOURCE /{0} HTTP/1.1{1}", MountName, Environment.NewLine);
            sourceMssg.AppendFormat("User-Agent: {0}{1}", UserAgent, Environment.NewLine);
            sourceMssg.AppendFormat("Content-Type: {0}{1}", ContentType, Environment.NewLine);
            // The user name is fixed to 'source'. For password 'abc', the header carries the
            // Base64 of 'source:abc'.
            sourceMssg.AppendFormat("Authorization: Basic {0}{1}", Convert.ToBase64String(Encoding.ASCII.GetBytes("source:" + Password)), Environment.NewLine);
            // The blank line ends the header block, and ReadLine then waits for the server's
            // reply.
            sourceMssg.AppendLine();

            netStream.Write(Encoding.ASCII.GetBytes(sourceMssg.ToString()));
           
            var ans = netStream.ReadLine();

            if(ans.IndexOf("200 OK", StringComparison.Ordinal) > -1)
            {
                Logger.LogMessage("Connection accepted", LogMessageType.Info);
                
                ConnectionStatus = ConnectionStatus.Initialized;

                return true;
            }
            
            Logger.LogMessage(String.Format("Connection refused - {0}", ans), LogMessageType.Warning);

            ConnectionStatus = ConnectionStatus.InitializationError;

            return false;
        }

        /// <summary>
        /// Errors while releasing the socket are logged rather than thrown, and the status still
        /// ends as Terminated. netStream is set to null, so the finally block in Run does not close
        /// it again.
        /// </summary>
        private void Disconnect()
        {
            Logger.LogMessage("Disconnecting", LogMessageType.Info);

            ConnectionStatus = ConnectionStatus.Terminating;

            try
            {
                netStream.Dispose();
                
                netClient.Close();
				
                netStream = null;

                Logger.LogMessage("Disconnected", LogMessageType.Info);
            }
            catch (Exception e)
            {
                Logger.LogMessage("Exception - " + SolbeVex.Common.Utilities.GetExceptionMessage(e), LogMessageType.Error, e);
            }

            ConnectionStatus = ConnectionStatus.Terminated;
        }

        protected override void Run()
        {
            try
            {
                bytesSent = 0;

                if (!Connect())
                {
                    return;
                }
                // Allocated once per run and sized from BufferSize.
                var buffer = new Byte[BufferSize];

                while (IsRunning)
                {
                    BumpWatchdog();

                    var index = 0;
					
                    // Loops until the buffer is completely full, so every write sends exactly
                    // buffer.Length bytes. A stop request is checked before each read, so a
                    // stopped run disconnects without writing a partial buffer.
                    do
                    {
                        if (!IsRunning)
                        {
                            Disconnect();
                            return;
                        }

                        var bytesRead = inputStream.Read(buffer, index, buffer.Length - index);
					
                        index += bytesRead;
                    }
                    while (index < buffer.Length);

                    netStream.Write(buffer, 0, index);
                    
                    bytesSent += index;

                    // Set once 256 bytes have gone out. With the default 8192-byte buffer, that
                    // happens right after the first write.
                    if (!IsStreaming && BytesSent >= 256)
                    {
                        IsStreaming = true;
                    }
                }

                Disconnect();
            }
            catch (Exception e)
            {  
                // A socket error, whether direct or wrapped, is logged as a warning, and any other
                // exception is logged as an error. Both cases leave the status at Terminated.
                if (e is SocketException || e.InnerException is SocketException)
                {
                    Logger.LogMessage("Stopped", LogMessageType.Warning, e);
                }
                else
                {
                    Logger.LogMessage("Exception", LogMessageType.Error, e);
                }

                ConnectionStatus = ConnectionStatus.Terminated;
            }
            finally
            {
                // Non-null here only when Connect refused the connection or the run ended through
                // an exception, since Disconnect clears the field.
                if (netStream != null)
                {
                    netStream.Close();
                }

                IsStreaming = false;
            }
        }
        private void HandleTimeout(object sender, EventArgs e)
        {
            Logger.LogMessage("Timeout elapsed", LogMessageType.Error);
            Stop();
        }

        /// <summary>
        /// Copies the delegate first, so a handler removed between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        private void OnPropertyChanged(String property)
        {
            var changed = PropertyChanged;
            
            if (changed == null)
            {
                return;
            }

            changed(this, new PropertyChangedEventArgs(property));
        }
        #endregion
    }
}
