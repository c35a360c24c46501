using System;
using System.IO;
using System.Xml.Serialization;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.Config
{
    /// <summary>
    /// Maps the XML document of a config store (deserialized as TXml) onto the config object
    /// TConfig: each time the store's data changes, ApplyNewConfig gets the new document.
    /// </summary>
    public abstract class XmlConfigMapper<TConfig, TXml> : IConfigMapper<TConfig>
    {
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(TXml));
        private TConfig config;

        protected XmlConfigMapper(string name, ILogger logger)
        {
            Name = name;
            Logger = logger;
            Logger.Context["Module"] = GetType().Name;
        }

        public string Name { get; private set; }

        public ILogger Logger { get; set; }

        public IConfigStore Store { get; set; }

        /// <summary>
        /// Setting a new config moves the change registrations from the old object to the new one.
        /// </summary>
        public TConfig Config
        {
            get { return config; }
            set
            {
                UnregisterConfigChanges(config);
                config = value;
                RegisterConfigChanges(config);
            }
        }

        public void Start()
        {
            Store.Changed += OnStoreChanged;
            Store.Start();
        }

        public void Stop()
        {
            Store.Stop();
            Store.Changed -= OnStoreChanged;
        }

        protected abstract void ApplyNewConfig(TXml newConfig);

        protected virtual void RegisterConfigChanges(TConfig newConfig)
        {
        }

        protected virtual void UnregisterConfigChanges(TConfig oldConfig)
        {
        }

        protected void Log(string message, LogMessageType messageType)
        {
            Logger.LogMessage(Name + ": " + message, messageType);
        }

        /// <summary>
        /// A document that does not deserialize is logged and leaves the config as it is.
        /// </summary>
        private void OnStoreChanged(object sender, BytesEventArgs e)
        {
            TXml newConfig;
            try
            {
                using (var stream = new MemoryStream(e.EventData))
                {
                    newConfig = (TXml) serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(Name + ": the config data could not be read", LogMessageType.Error, ex);
                return;
            }

            Log("Applying new config", LogMessageType.Information);
            ApplyNewConfig(newConfig);
        }
    }
}
