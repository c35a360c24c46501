/*
 * Persists per-device configuration, keyed by device id, plus individual typed filter properties
 * whose load reports success as a bool.
 */
namespace MediaCore.Devices
{
    public interface IDeviceConfigProvider<T>
    {
        T LoadDeviceConfig(string deviceId);
        void SaveDeviceConfig(string deviceId, T format);
        bool LoadFilterProperty<TU>(string deviceId, string filter, string property, ref TU value);
        void SaveFilterProperty<TU>(string deviceId, string processor, string property, TU value);
    }
}
