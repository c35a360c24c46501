/*
 * Accepts cue point metadata posted over HTTP and passes each parsed cue to a CuePointProcessor.
 * Start launches one background thread that runs an HttpListener. For every accepted request, that
 * thread starts another background thread running ClientHandler with the request's context.
 * ClientHandler reads the XML body and answers the client at once. It then converts the body into
 * a stwcue object, tags it and hands it to the processor. Start, Stop and the listener loop share
 * the volatile isRunning flag, and Stop clears it and closes the listener so the blocked accept
 * call returns.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;

using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Processors;
using SolbeVex.MediaProxy.CuepointConverters;
using Logger = SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Listeners
{
    public class AlredorCueListener
    {
        private HttpListener httpListener;

        private int port;
        private readonly object SyncRoot = new object();
        /// <summary>
        /// Volatile because the listener thread reads it in its loop while Start, Stop and the
        /// thread's own exit path write it from other threads.
        /// </summary>
        private volatile bool isRunning;
        private CuePointProcessor cuePointProcessor;

        private Thread alredorCueListenerThread;

        public AlredorCueListener(int port, CuePointProcessor cuePointProcessor)
        {
            this.port = port;
            this.cuePointProcessor = cuePointProcessor;
        }

        public bool IsRunning
        {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        /// <summary>
        /// Must be set before Start is called, since Start, Stop and both thread methods call it
        /// without a null check.
        /// </summary>
        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }

        /// <summary>
        /// With the default of TimeSpan.Zero the Join calls in Stop return at once instead of
        /// waiting for the thread.
        /// </summary>
        public TimeSpan StopTimeout { get; set; }

        public void Start()
        {
            lock (SyncRoot)
            {
                if (isRunning == false)
                {
                    // The flag is set before the thread starts, so a second Start returns without
                    // creating another thread and the loop condition is already true when the
                    // thread first checks it.
                    isRunning = true;
                    alredorCueListenerThread = new Thread(AlredorCueListenerThread);
                    alredorCueListenerThread.IsBackground = true;
                    alredorCueListenerThread.Name = "AlredorCuePoint Listener";
                    Logger.LogMessage("Starting AlredorCueListener Thread [{0}] ...", LogMessageType.Informational,
                                      alredorCueListenerThread.ManagedThreadId);
                    alredorCueListenerThread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (SyncRoot)
            {
                if (isRunning)
                {
                    Logger.LogMessage("Stopping Thread [{0}] ...", LogMessageType.Informational,
                                      alredorCueListenerThread.ManagedThreadId);
                    isRunning = false;

                    // Closing the listener makes the blocked GetContext call throw, which lets the
                    // loop see the cleared flag and end.
                    if (httpListener != null && httpListener.IsListening)
                    {
                        httpListener.Close();
                    }

                    // If the thread has not ended within StopTimeout it is aborted, and the second
                    // Join waits up to StopTimeout again for the abort to take effect.
                    if (!alredorCueListenerThread.Join(StopTimeout))
                    {
                        alredorCueListenerThread.Abort();
                        alredorCueListenerThread.Join(StopTimeout);
                    }
                }
            }
        }

        private void AlredorCueListenerThread()
        {
            try
            {
                if (HttpListener.IsSupported)
                {
                    try
                    {
                        // Start Listening using WIN XP SP2 or higher API
                        httpListener = new HttpListener();
                        httpListener.Prefixes.Add("http://*:" + port + "/stwcue/metadata/");
                        httpListener.Start();
                        while (isRunning)
                        {
                            try
                            {
                                // Blocks until a request arrives; each request then runs on its
                                // own background thread, so a slow conversion or processor never
                                // delays the next accept.
                                HttpListenerContext context = httpListener.GetContext();
                                // Se crea un thread por cada cliente que arranca una conexion
                                Thread ClientThread =
                                    new Thread(new ParameterizedThreadStart(ClientHandler));
                                ClientThread.IsBackground = true;
                                ClientThread.Name = "AlredorCueListener " + context.Request.RemoteEndPoint;
                                ClientThread.Start(context);
                            }
                            catch (Exception ex)
                            {
                                // An accept failure, including the one caused by Stop closing the
                                // listener, is logged here and the loop then rechecks isRunning.
                                this.Logger.LogMessage("AlredorCueListener: {0}", LogMessageType.Error,
                                                  ex,
                                                  ex.GetExceptionMessage());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Logger.LogMessage("Insufficient rights or port already in use ({0}).",
                                          LogMessageType.Error, port);
                    }
                }
                else
                {
                    Logger.LogMessage("Windows XP SP2, Server 2003 or higher is required.",
                                      LogMessageType.Error);
                }


                Logger.LogMessage("Exiting thread [{0}]", LogMessageType.Informational,
                                  Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception) { }

            // Clearing the flag on exit, whatever the reason, makes IsRunning report the stopped
            // state and lets a later Start create a new thread.
            isRunning = false;
        }

        private void ClientHandler(object data)
        {
            try
            {
                // Recupero los datos del cliente desde del parametro
                HttpListenerContext context =
                    (HttpListenerContext)data;
                HttpListenerRequest request =
                    context.Request;

                // Read the content of the stream, it comes in XML format
                if (request.HasEntityBody)
                {
                    string message = String.Empty;
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        message = reader.ReadToEnd();
                    }
                    // Close the response to free the bandwidth
                    context.Response.Close();

                    // Conversion and processing run after the client has been answered, so any
                    // failure in them is only logged and never reaches the client.
                    try
                    {
                        // Convert the message into a AlredorCue object and process it
                        SolbeVex.Common.CuePoints.AlredorCue.stwcue stwcue = new AlredorCueXmlToAlredorCueConverter() { Logger = Logger.GetLogger() }.Convert(message, false);

                        // Cues whose type is audio are still processed but not logged; every other
                        // type is logged together with its indented XML.
                        if (stwcue.cuepoint.type != "audio")
                        {
                            Logger.LogMessage("AlredorCue Format Received.", LogMessageType.FlowTrace);
                            Logger.LogMessage(SolbeVex.Common.Utilities.GetIndentedXml(message, true), SolbeVex.Common.Logging.LogMessageType.Informational);
                        }

                        // Save the original type into the cuepoint's attributes
                        stwcue.cuepoint.attributes["alredor_original_type"] = "stwcue";

                        // process the cue point
                        this.cuePointProcessor.Process(stwcue);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage("Error processing AlredorCuePoint{0}{1}", LogMessageType.Error,
                                            ex, Environment.NewLine, message);
                    }
                }
                else
                {
                    Logger.LogMessage("No client data was sent with the request.", SolbeVex.Common.Logging.LogMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The logging call is itself guarded so that no exception escapes this thread
                    // method, as an unhandled exception on a thread would end the process.
                    Logger.LogMessage("An error occured in ClientHandler method", LogMessageType.Error, ex);
                }
                catch { }

            }
        }
    }
}
