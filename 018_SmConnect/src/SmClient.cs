/*
 * Connects to a host's component service and turns component announcements into initialized
 * service wrappers. The public Connect sets a fallback logger and prepares the encoder wrapper
 * factory. It then initializes the base with WCF settings for the credentials, fills a
 * name-to-factory table and starts the component service. Each added component is sent by name to
 * a factory method that builds a wrapper, gives it a logger and initializes it with the shared
 * settings factory and the component's id. That method then raises a typed event. Removals,
 * connection changes and stream status changes are forwarded as events.
 */
namespace SmConnect
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using StationManagerCommonLibs.WcfServices.Events;

    using SmConnect.ServiceWrappers;
    using SmConnect.WcfServices.MediaProxy;
    using SolbeVex.Common.Logging.Logger;

    public class SmClient : BaseServiceWrapper, ISmClient
    {
        /// <summary>
        /// These names are the keys compared with the component names that the component service
        /// reports.
        /// </summary>
        private const string SM_SERVICE_NAME = "StationManager";
        private const string MP_SERVICE_NAME = "MediaProxy";
        private const string ME_SERVICE_NAME = "MediaEncoder";

        private ComponentClientService componentService;
        private Dictionary<string, Action<Guid, Version>> factoryMethods;
        private MeServiceWrapperFactory meServiceWrapperFactory;

        public void Connect(string host, string user, string password, string domain = null)
        {
            // Set the null logger by default to prevent NullReferenceException
            if (Logger == null)
            {
                Logger = new NullLogger();
            }

            meServiceWrapperFactory = new MeServiceWrapperFactory();
            meServiceWrapperFactory.Logger = Logger.GetLogger(meServiceWrapperFactory);

            // The client itself uses Guid.Empty as its instance id, while each wrapper later gets
            // the id of its own component.
            base.Initialize(new WcfSettingsFactory(host, user, password, domain), Guid.Empty);
            
            // The table is built before the private Connect subscribes to component events, so
            // AddComponent can look up names from the first announcement on.
            factoryMethods = new Dictionary<string, Action<Guid,Version>>
                {
                    { SM_SERVICE_NAME, CreateSmServiceWrapper },
                    { MP_SERVICE_NAME, CreateMpServiceWrapper },
                    { ME_SERVICE_NAME, CreateMeServiceWrapper }
                };

            Connect();
        }

        public override void Dispose()
        {
            // Only the component service is disposed. Wrappers handed out through the added events
            // are not disposed here.
            this.componentService.Dispose();
        }

        private void Connect()
        {
            componentService = new ComponentClientService(Logger);
            componentService.Logger = Logger.GetLogger(componentService);
           
            componentService.ConnectionStateChanged += OnConnectionStateChanged;
            componentService.ComponentAdded += OnComponentAdded;
            componentService.ComponentRemoved += OnComponentRemoved;
            componentService.StreamStatusChanged += OnStreamStatusChanged;

            componentService.Initialize(this.wcfSettingsFactory.Create(this.InstanceId));
        }

        public event Action<ConnectionState> ConnectionStateChanged = e => { };
        private void OnStreamStatusChanged(object sender, StreamStatusEventArgs e)
        {
            this.StreamStatusChanged(e);
        }

        public event Action<StreamStatusEventArgs> StreamStatusChanged = e => { };
        private void OnConnectionStateChanged(object sender, EventArgs e)
        {
             // The new state is read from the service itself, because plain EventArgs carry no
             // state.
             this.ConnectionStateChanged(componentService.ConnectionState);
        }

        private void OnComponentRemoved(object sender, ComponentRemovedEventArgs e)
        {
            RemoveComponent(e.InstanceId);
        }

        private void OnComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            AddComponent(e.Name, e.InstanceId, e.Version);
        }

        private void RemoveComponent(Guid instanceId)
        {
            this.Logger.LogMessage("Removing component {0}", instanceId);
            // Removal only raises ServiceRemoved with the id. No wrapper is looked up or disposed
            // here.
            this.ServiceRemoved(instanceId);
        }

        private void AddComponent(string name, Guid instanceId, Version version)
        {
            if (name == null)
            {
                this.Logger.LogMessage("Cannot add component with empty name: {0}", instanceId);
                return;
            }
            this.Logger.LogMessage("Adding component {0} {1} {2}", name, instanceId, version);

            // The lookup is case-sensitive, so a name such as "mediaproxy" is logged and ignored.
            if (factoryMethods.ContainsKey(name) == false)
            {
                Logger.LogMessage("No corresponding factory method found for {0}", name);
                return;
            }

            // Any exception from building or initializing a wrapper is logged here, so a failing
            // component does not pass out into the component service's event.
            try
            {
                factoryMethods[name](instanceId, version);
            }
            catch (Exception e)
            {
                Logger.LogMessage("Cannot add component {0} {1} {2} : {3}", name, instanceId, version, e);
            }
        }

        public event Action<SmServiceWrapper> SmServiceAdded = e => { };
        private void CreateSmServiceWrapper(Guid instanceId, Version version)
        {
            var instance = new SmServiceWrapper(version);
            InitializeService(instance, instanceId);
            this.SmServiceAdded(instance);
        }

        /// <summary>
        /// The logger is set before Initialize so the wrapper can already log while initializing,
        /// as MpServiceWrapper.Initialize does.
        /// </summary>
        private void InitializeService(IServiceWrapper instance, Guid instanceId)
        {
            instance.Logger = Logger.GetLogger(instance);
            instance.Initialize(this.wcfSettingsFactory, instanceId);
        }
        
        public event Action<MpServiceWrapper> MpServiceAdded = e => { };
        private void CreateMpServiceWrapper(Guid instanceId, Version version)
        {
            var instance = new MpServiceWrapper(version);
            InitializeService(instance, instanceId);
            this.MpServiceAdded(instance);
        }

        public event Action<IMeServiceWrapper> MeServiceAdded = e => { };
        private void CreateMeServiceWrapper(Guid instanceId, Version version)
        {
            // Encoder wrappers are built by the factory from the version and exposed only as
            // IMeServiceWrapper, while the other two kinds are constructed directly.
            var instance = this.meServiceWrapperFactory.Create(version);
            InitializeService(instance, instanceId);
            this.MeServiceAdded(instance);
        }

        public event Action<Guid> ServiceRemoved = e => { };
    }
}
