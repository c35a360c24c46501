/*
 * Adapts HttpListener to BaseServer, treating each HTTP request context as one connection with its
 * own handler thread. Prefixes are added to the listener before Start. OnStart starts listening,
 * and OnStop stops the listener, which releases the listener thread blocked in GetContext.
 */
using System;
using System.Net;
using SolbeVex.Common.Collections;

namespace SolbeVex.Common.Server
{
    public class HttpServer : BaseServer< HttpListenerContext >
    {
        #region Fields

        private HttpListener httpListener;

        #endregion

        #region Construction
        
        public HttpServer()
        {
            httpListener  = new HttpListener();
        }

        #endregion

        #region LifeCycle

        public void AddConnectionPrefix( string prefix )
        {
            // Prefixes go straight to the listener and are listed in the log when the server
            // starts.
            httpListener.Prefixes.Add( prefix );
        }

        protected override void OnStart()
        {
            Logger.LogMessage( "Listening on the following prefixes: " + Environment.NewLine + httpListener.Prefixes.Concatenate(Environment.NewLine) );
            httpListener.Start();
        }

        protected override void OnStop()
        {
            // Stopping the listener makes the blocked GetContext on the listener thread throw,
            // which lets that thread exit.
            if( httpListener.IsListening )
                httpListener.Stop();
        }

        #endregion

        #region Connections

        protected override HttpListenerContext GetConnection()
        {
            // Blocks until a request arrives, so each request, not each TCP connection, becomes a
            // BaseServer client.
            return httpListener.GetContext();
        }

        protected override string GetConnectionName(HttpListenerContext client)
        {
            // The remote endpoint names the handler thread.
            return client.Request.RemoteEndPoint.ToString();
        }

        protected override void CloseConnection(HttpListenerContext client)
        {
            // Closing the response sends it to the client. BaseServer calls this when a client
            // thread ends or when MaxConnections rejects a connection.
            client.Response.Close();
        }

        #endregion
    }
}
