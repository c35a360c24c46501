/*
 * Turns each HTTP request that carries a body into a TData value and raises DataRecieved with it.
 * It wraps an HttpServer, forwarding prefixes, Start, Stop and IsRunning, and subscribes to its
 * ClientConnected event. Each request is therefore handled on that server's per-client thread. The
 * request's input stream goes through the supplied IConverter, and the response is closed before
 * subscribers see the data.
 */
using System;
using System.IO;
using System.Net;
using SolbeVex.Common.Converters;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Server
{
    public class HttpDataListener< TData >
    {
        #region Events

        public event EventHandler<EventArgs<TData>> DataRecieved = (a,b)=>{};

        #endregion

        #region Fields

        private readonly IConverter<Stream, TData> dataConverter;
        private readonly HttpServer                httpServer;
        private          ILogger                   logger;

        #endregion

        #region Construction

        public HttpDataListener( IConverter<Stream,TData> dataConverter )
        {
            if( dataConverter == null )
                throw new ArgumentNullException("dataConverter");

            this.dataConverter = dataConverter;

            httpServer = new HttpServer();
            // Subscribed once here, so every request the server accepts arrives at
            // OnClientConnected.
            httpServer.ClientConnected += OnClientConnected;
        }

        #endregion

        #region Properties

        public ILogger Logger  
        { 
            get{ return logger; }
            set
            {
                logger                 = value;
                // The server gets its own logger through GetLogger. Logger must be set to a
                // non-null value before a request without a body arrives, since OnClientConnected
                // logs through it.
                httpServer.Logger      = logger.GetLogger( httpServer );
            } 
        }

        #endregion
        
        #region Life Cycle

        public bool IsRunning
        {
            get { return httpServer.IsRunning; }
        }

        public void AddConnectionPrefix( string prefix )
        {
            httpServer.AddConnectionPrefix( prefix );
        }

        public void Start()
        {
            httpServer.Start();
        }

        public void Stop()
        {
            httpServer.Stop();
        }

        #endregion

        private void OnClientConnected(object sender, EventArgs<HttpListenerContext> e)
        {
            HttpListenerContext context = e.EventData;
            // Requests without a body get a logged error and no event. BaseServer's client thread
            // still closes the response through CloseConnection when it finishes.
            if( !context.Request.HasEntityBody )
            {
                Logger.LogMessage( "No client data was sent with the request.", LogMessageType.Error );
                return;
            }

            // get the data from the request
            TData clientData = dataConverter.Convert( context.Request.InputStream );
            // Closing here ends the HTTP exchange before subscribers run, so a slow DataRecieved
            // handler does not keep the client waiting. BaseServer closes the response again in
            // its finally block.
            context.Response.Close();

            // An exception from a subscriber propagates to BaseServer's ClientThreadHandler and is
            // raised as the server's ClientException.
            DataRecieved( this, new EventArgs<TData>(clientData) );
        }
    }
}
