namespace MediaCore.Devices
{
    /// <summary>Keeps nothing: every device starts from its own defaults.</summary>
    public class NullConfigProvider<T> : IDeviceConfigProvider<T>
    {
        public T LoadDeviceConfig(string deviceId)
        {
            // Null for a reference type such as VideoFormat, meaning nothing saved.
            return default(T);
        }

        public void SaveDeviceConfig(string deviceId, T format)
        {
        }

        public bool LoadFilterProperty<TU>(string deviceId, string filter, string property, ref TU value)
        {
            // False: value is left as the caller passed it.
            return false;
        }

        public void SaveFilterProperty<TU>(string deviceId, string processor, string property, TU value)
        {
        }
    }
}
