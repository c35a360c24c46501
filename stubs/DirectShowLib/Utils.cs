// Stand-in for DirectShowLib's helpers DsError, DsUtils, DsToString and DsDevice: DsDevice lists
// the stand-in's devices (StandIn/Devices.cs) instead of the system device enumerator.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using DirectShowLib.StandIn;

namespace DirectShowLib
{
    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                throw new COMException(HResults.GetText(hr), hr);
            }
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
            {
                return;
            }

            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            }

            mediaType.formatPtr = IntPtr.Zero;
            mediaType.formatSize = 0;
        }
    }

    public static class DsToString
    {
        /// <summary>
        /// The name of a MediaSubType field; for other subtypes built from a four character code
        /// (the Windows FOURCC base GUID) that code, e.g. "avc1"; otherwise the GUID.
        /// </summary>
        public static string MediaSubTypeToString(Guid guid)
        {
            var field = typeof(MediaSubType).GetFields(BindingFlags.Public | BindingFlags.Static)
                                            .FirstOrDefault(f => (Guid)f.GetValue(null) == guid);
            if (field != null)
            {
                return field.Name;
            }

            var bytes = guid.ToByteArray();
            if (guid == MediaTypeBuilder.FourCC(bytes[0], bytes[1], bytes[2], bytes[3]) &&
                bytes.Take(4).All(b => b >= 0x20 && b < 0x7f))
            {
                return Encoding.ASCII.GetString(bytes, 0, 4);
            }

            return guid.ToString();
        }
    }

    /// <summary>One device of a category, with the moniker that creates its filter.</summary>
    public class DsDevice
    {
        internal DsDevice(StandInDevice device)
        {
            Mon = new DeviceMoniker(device);
            Name = device.Name;
        }

        public IMoniker Mon { get; private set; }

        public string Name { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return StandInDevices.OfCategory(filterCategory).Select(d => new DsDevice(d)).ToArray();
        }
    }
}
