/*
 * Runs an accept loop on a background thread and gives each accepted connection its own background
 * thread. Subclasses supply the transport through OnStart, OnStop, GetConnection,
 * GetConnectionName and CloseConnection. Start calls OnStart, sets IsRunning and starts the
 * listener thread, which blocks in GetConnection until a client arrives or OnStop makes it throw.
 * Each client thread raises ClientConnected, reports failures through ClientException, and finally
 * closes and unregisters its connection. The listener thread, the client threads and Stop share
 * the clients map under clientLock, while syncRoot serializes Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SolbeVex.Common.Server
{
    public abstract class BaseServer<T>
    {
        #region Fields

        /// <summary>
        /// Each join in Stop and CloseClient waits this long before aborting, then waits again
        /// after the abort, so one stuck thread can delay Stop by up to ten seconds.
        /// </summary>
        private readonly TimeSpan ABORT_TIMEOUT  = TimeSpan.FromSeconds( 5 );

        private readonly TimeoutLock          syncRoot      = new TimeoutLock();
        /// <summary>
        /// Guards clients: the listener thread adds entries and each client thread removes its own.
        /// </summary>
        private readonly TimeoutLock          clientLock    = new TimeoutLock();
        /// <summary>
        /// Maps each live connection to the thread serving it. Keys must be distinct, since
        /// Dictionary.Add throws on a duplicate.
        /// </summary>
        private readonly Dictionary<T,Thread> clients       = new Dictionary<T, Thread>();

        private Thread        listenerThread;
        private ILogger       logger;       

        #endregion

        #region Events

        /// <summary>
        /// Both events start with empty handlers, so raising them never needs a null check.
        /// </summary>
        public event EventHandler<EventArgs<Exception>> ClientException = (a,b)=>{}; 
        public event EventHandler<EventArgs<T>>         ClientConnected = (a,b)=>{};

        #endregion

        #region Construction

        protected BaseServer()
        {
            logger     = new NullLogger();
            Name       = GetType().Name;
            // -1 means no limit; the check is in WaitForConnection.
            MaxConnections = -1;
        }

        #endregion

        #region Properties

        public string         Name         { get; set; }
        public ILogger        Logger
        {
            get { return logger; }
            set
            {
                logger = value;
                // Setting null throws here because Context is read from the new value. Every later
                // message from this logger carries the subclass name as Module.
                logger.Context[ "Module" ] = GetType().Name;
            }
        }
        public bool           IsRunning    { get; private set; }
        public int            MaxConnections { get; set; }

        #endregion


        #region Life Cycle

        public void Start()
        {
            using( syncRoot.Lock() )
            {
                if( IsRunning )
                    return;

                // Drops entries left from an earlier run before a new listener starts.
                clients.Clear();

                listenerThread = new Thread( WaitForConnection )
                {
                    IsBackground  = true,
                    Name          = Name ?? GetType().Name
                };

                Logger.LogMessage( "Starting Server {0} [{1}]", Name, listenerThread.ManagedThreadId );
                // OnStart runs before IsRunning is set and the thread starts, so the transport is
                // open before the loop first calls GetConnection. If OnStart throws, the server
                // stays stopped and no thread is started.
                OnStart();
                IsRunning = true;
    
                listenerThread.Start();            
            }
        }

        public void Stop()
        {
            using( syncRoot.Lock() )
            {
                if( !IsRunning )
                    return;
                // Cleared before OnStop so that when OnStop makes the blocked GetConnection fail,
                // the loop sees false and exits.
                IsRunning = false;

                Logger.LogMessage( "Stopping Server {0} [{1}]", Name, listenerThread.ManagedThreadId );
                OnStop();


                if( !listenerThread.Join(ABORT_TIMEOUT) )
                {
                    listenerThread.Abort();
                    listenerThread.Join(ABORT_TIMEOUT);
                }



                Logger.LogMessage( "Stopping Connected Clients" );

                Dictionary<T,Thread> clientsCopy;
                using( clientLock.Lock() )
                {
                    // The copy is taken under clientLock but the clients are closed outside it.
                    // Each client thread takes clientLock in its finally block, so joining those
                    // threads while holding the lock would leave them waiting for it.
                    clientsCopy = new Dictionary<T, Thread>( clients );
                }

                // Close current connections
                Parallel.ForEach( clientsCopy, c=> CloseClient(c.Key, c.Value));
            }            
        }

        /// <summary>
        /// Closing the connection ends the client's work; the thread then gets ABORT_TIMEOUT to
        /// finish before it is aborted.
        /// </summary>
        private void CloseClient( T client, Thread t )
        {
            CloseConnection( client );
            if( !t.Join(ABORT_TIMEOUT) )
            {
                t.Abort();
                t.Join(ABORT_TIMEOUT);
            }
        }

        protected abstract void OnStart();
        protected abstract void OnStop();

        #endregion

        #region Connections

        private void WaitForConnection()
        {
            while( IsRunning )
            {
                try
                {
                    T client = GetConnection();
                    
                    using( clientLock.Lock() )
                    {
                        // Example: with MaxConnections 2 and two clients registered, a third is
                        // closed at once and the loop goes back to waiting. MaxConnections 0
                        // rejects every client.
                        if( MaxConnections != -1 && clients.Count >= MaxConnections )
                        {
                            CloseConnection( client );
                            continue;
                        }

                        Thread processThread = new Thread( ClientThreadHandler )
                        {
                            IsBackground = true,
                            Name         = String.Format( "{0} {1}", Name, GetConnectionName(client) )
                        };
                        
                        // Registered before the thread starts, so the entry exists by the time the
                        // handler's finally block removes it.
                        clients.Add( client, processThread );
                        processThread.Start( client );
               }
                }
                catch( System.Net.Sockets.SocketException e )
                {
                    // Interrupted is the code seen when the listener socket shuts down during a
                    // blocking accept, so it is logged as a normal stop. Any other error is logged
                    // and the loop keeps accepting while IsRunning.
                    if( e.SocketErrorCode == System.Net.Sockets.SocketError.Interrupted )
                        Logger.LogMessage( "WaitForConnection: Socket was shut down." );
                    else
                        Logger.LogMessage( "Socket Exception", LogMessageType.Error, e );
                }
                catch( Exception e )
                {
                    Logger.LogMessage( "Error waiting for client connection", LogMessageType.Error, e );
                }
            }
            
            Logger.LogMessage( "WaitForConnection: Exiting thread." );
        }

        protected abstract T GetConnection();
        protected abstract string GetConnectionName( T client );
        protected abstract void CloseConnection( T client );

        /// <summary>
        /// The whole session runs inside ClientConnected subscribers on this thread. When they
        /// return or throw, the connection is closed and removed.
        /// </summary>
        private void ClientThreadHandler( object data )
        {
            T client = (T) data;

            try
            {
                ClientConnected( this, new EventArgs<T>(client) );
            }
            catch( Exception e )
            {
                ClientException( this, new EventArgs<Exception>(e) );
            }
            finally
            {
                // Taking clientLock keeps the removal from racing the listener's Add and count
                // check.
                using( clientLock.Lock() )
                {
                    CloseConnection( client );
                    clients.Remove( client );
                }
            }
        }

        #endregion
    }
}
