/*
 * Serves an XML snapshot of every station and its mount points over HTTP. Start launches one
 * background thread that runs an HttpListener on the /status/ path and hands each request to
 * ClientHandler on its own background thread. ClientHandler walks the shared Stations collection
 * and builds a statusModel with one stationModel per station and one mountModel per mount. It then
 * serializes that model with XmlSerializer into the response. Start and Stop use the same
 * lock-guarded pattern around the volatile isRunning flag, and Stop closes the listener to release
 * the blocked accept call.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Format;

using Logger =
    SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Listeners
{
    public class StatusServer
    {
        private readonly object SyncRoot = new object();
        /// <summary>
        /// Held by reference from the constructor, and each request enumerates its contents at that
        /// moment, so every reply reflects the stations as they are then.
        /// </summary>
        private readonly Stations stations;
        private HttpListener httpListener;
        private volatile bool isRunning;
        private Thread statusServerThread;

        public StatusServer(int port, Stations stations)
        {
            this.stations = stations;
            this.Port = port;
        }

        public bool IsRunning
        {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        public Logger.ILogger Logger { get; set; }

        public TimeSpan StopTimeout { get; set; }

        /// <summary>
        /// Read only when the listener thread builds its prefix, so a change after Start takes
        /// effect only on the next Start.
        /// </summary>
        public int Port { get; set; }

        public void Start()
        {
            lock (SyncRoot)
            {
                if (isRunning == false)
                {
                    isRunning = true;
                    statusServerThread = new Thread(StatusServerThread);
                    statusServerThread.IsBackground = true;
                    statusServerThread.Name = "Status Server";
                    Logger.LogMessage("Starting StatusServer Thread [{0}] ...", LogMessageType.Informational,
                                      statusServerThread.ManagedThreadId);
                    statusServerThread.Start();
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
                                      statusServerThread.ManagedThreadId);
                    // Clearing the flag and then closing the listener ends the loop: the close
                    // makes GetContext throw, the error is logged, and the loop finds isRunning
                    // false.
                    isRunning = false;

                    if (httpListener != null && httpListener.IsListening)
                    {
                        httpListener.Close();
                    }

                    // Waits up to StopTimeout, which is zero unless set, then aborts the thread
                    // and waits once more.
                    if (!statusServerThread.Join(StopTimeout))
                    {
                        statusServerThread.Abort();
                        statusServerThread.Join(StopTimeout);
                    }
                }
            }
        }

        private void StatusServerThread()
        {
            try
            {
                if (HttpListener.IsSupported)
                {
                    try
                    {
                        // Start Listening using WIN XP SP2 or higher API
                        httpListener = new HttpListener();
                        httpListener.Prefixes.Add("http://*:" + Port + "/status/");
                        httpListener.Start();
                        while (isRunning)
                        {
                            try
                            {
                                HttpListenerContext context = httpListener.GetContext();
                                // Se crea un thread por cada cliente que arranca una conexion
                                Thread ClientThread =
                                    new Thread(new ParameterizedThreadStart(ClientHandler));
                                ClientThread.IsBackground = true;
                                ClientThread.Name = "StatusServer " + context.Request.RemoteEndPoint;
                                ClientThread.Start(context);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogMessage("StatusServer: {0}", LogMessageType.Error,
                                                  ex,
                                                  ex.GetExceptionMessage());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Reached when the prefix is rejected or the listener fails to start; only
                        // the port is logged, not the exception.
                        Logger.LogMessage("StatusServer: Insufficient rights or port already in use ({0}).",
                                          LogMessageType.Error, Port);
                    }
                }
                else
                {
                    Logger.LogMessage("StatusServer: Windows XP SP2, Server 2003 or higher is required.",
                                      LogMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("StatusServer: {0}", LogMessageType.Error,
                                  ex,
                                  ex.GetExceptionMessage());
            }
            finally
            {
                // The finally clears the flag whether the thread ends normally or by exception, so
                // IsRunning turns false and Start can launch a new thread.
                isRunning = false;
                Logger.LogMessage("Exiting thread [{0}]", LogMessageType.Informational,
                                  Thread.CurrentThread.ManagedThreadId);
            }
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

                HttpListenerResponse response =
                    context.Response;

                // Construcción de la respuesta del Status Server.
                statusModel nodeStatus =
                    new statusModel();


                // Recorro las estaciones y sus respectivos mount
                foreach (Station station in stations)
                {
                    // Se añade cada estación con sus mounts activos e inactivos   
                    stationModel nodeModelStation =
                        new stationModel();

                    nodeModelStation.name = station.Name;
                    // Si existe master Mount se asigna su nombre.
                    if (station.MasterMount != null)
                    {
                        // A station without a master mount leaves masterMount at whatever
                        // stationModel initializes it to.
                        nodeModelStation.masterMount = station.MasterMount.Name;
                    }
                    // Each mount is reported by name and by its IsUp state, whether it is up or
                    // down.
                    foreach (MountPoint mount in station.MountPointList)
                    {
                        // Se agregan los mounts obtenidos en los stats
                        mountModel nodeModelMount =
                            new mountModel(mount.Name, mount.IsUp);

                        nodeModelStation.mounts.Add(nodeModelMount);
                    }
                    // Se agrega la estación con sus mounts a la colleccion de stations existentes.
                    nodeStatus.stations.Add(nodeModelStation);
                }

                //Se crea el objeto para serializar la respuesta Xml
                response.ContentType = "text/xml";
                // Content type and encoding are set before anything is written to the output
                // stream, because the headers go out with the first write.
                response.ContentEncoding = Encoding.UTF8;

                XmlSerializer serializer =
                    new XmlSerializer(typeof(statusModel));

                // The model is written straight to the response stream, and an exception here,
                // such as a serialization failure, is caught and logged below.
                serializer.Serialize(response.OutputStream, nodeStatus);

                // Se cierra el mensaje de respuesta
                response.Close();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the client gets no error reply from this handler.
                Logger.LogMessage("StatusServer: {0}", LogMessageType.Error,
                                  ex,
                                  ex.GetExceptionMessage());
            }
        }

    }
}
