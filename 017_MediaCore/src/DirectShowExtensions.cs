/*
 * Extension helpers over DirectShowLib interfaces: scaling image settings to and from a caller's
 * range, reading named moniker properties, linking two filters through free pins, and listing pins
 * and media capabilities. The pin and media-type lists are lazy iterators, so each enumerator or
 * scratch buffer is acquired on the first MoveNext and freed in a finally when the foreach ends or
 * is left. ConnectDirect builds on the direction-filtered pin lists. DirectShowException turns a
 * failing HRESULT into an exception with readable text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Linq;
using System.Security;
using DirectShowLib;

namespace MediaCore
{
    public static class DirectShowExtensions
    {
        /// <summary>
        /// HRESULT that IPin.ConnectedTo gives for a pin with no peer; in ConnectDirect, only pins
        /// reporting this code count as free.
        /// </summary>
        const int VFW_E_NOT_CONNECTED = -2147220983;
        const int E_FAIL = -2147467259;

        #region IAMVideoProcAmp Extensions

        /// <summary>
        /// Gets the value, and converts it to a value scaled into the range from min to max
        /// </summary>
        public static bool TryGetValue(this IAMVideoProcAmp videoSettings, VideoProcAmpProperty property, ref double value, double min, double max)
        {
            int min_value, max_value, step_delta, def_value;
            VideoProcAmpFlags flags;
            // If either call fails, the method returns false and leaves value as it was.
            if (videoSettings.GetRange(property, out min_value, out max_value, out step_delta, out def_value, out flags) < 0)
                return false;

            int current_value;
            if (videoSettings.Get(property, out current_value, out flags) < 0)
                return false;

            // Linear mapping: with device range 0..255, current value 128 and target range 0..1,
            // temp = 128/255 ≈ 0.502 and value ≈ 0.502; a target range of 0..100 would give ≈
            // 50.2.
            double temp = (double)(current_value - min_value) / (double)(max_value - min_value);
            value = temp * (max - min) + min;
            return true;
        }

        /// <summary>
        /// Sets the value
        /// </summary>
        public static void SetValue(this IAMVideoProcAmp videoSettings, VideoProcAmpProperty property, double value, double min, double max)
        {
            int min_value, max_value, step_delta, def_value;
            VideoProcAmpFlags flags;
            if (videoSettings.GetRange(property, out min_value, out max_value, out step_delta, out def_value, out flags) < 0)
                return;

            // Inverse mapping, truncated toward zero by the int cast: value 0.5 in 0..1 with
            // device range 0..255 gives 127.5, sent as 127. Input outside min..max is not clamped.
            int temp = (int)((value - min) / (max - min) * (max_value - min_value) + min_value);
            videoSettings.Set(property, temp, VideoProcAmpFlags.Manual);
        }

        /// <summary>
        /// Writes the device's default from GetRange in manual mode; nothing changes if GetRange
        /// fails.
        /// </summary>
        public static void SetDefault(this IAMVideoProcAmp videoSettings, VideoProcAmpProperty property)
        {
            int min_value, max_value, step_delta, def_value;
            VideoProcAmpFlags flags;
            if (videoSettings.GetRange(property, out min_value, out max_value, out step_delta, out def_value, out flags) < 0)
                return;

            videoSettings.Set(property, def_value, VideoProcAmpFlags.Manual);
        }
        #endregion

        #region IMoniker Extensions

        /// <summary>
        /// Binds the moniker to IPropertyBag storage and reads one named value; a failing Read
        /// throws through DsError, a value of another type throws on the cast, and the bag is
        /// released either way.
        /// </summary>
        public static T GetPropBagValue<T>(this IMoniker mon, string sPropName)
        {
            object objPropBagCam = null;
            object retval = null;
            try
            {
                Guid cLSID_PropertyBag = typeof(IPropertyBag).GUID;
                mon.BindToStorage(null, null, ref cLSID_PropertyBag, out objPropBagCam);
                DsError.ThrowExceptionForHR(((IPropertyBag)objPropBagCam).Read(sPropName, out retval, null));

                return (T)retval;
            }
            finally
            {
                if (objPropBagCam != null && Marshal.IsComObject(objPropBagCam)) Marshal.ReleaseComObject(objPropBagCam);
            }
        }

        /// <summary>
        /// Same read, but any failure, from binding, Read or the cast, yields false with value at
        /// default(T).
        /// </summary>
        public static bool TryGetPropBagValue<T>(this IMoniker mon, string sPropName, out T value)
        {
            object objPropBagCam = null;
            object retval = null;
            value = default(T);
            try
            {
                Guid cLSID_PropertyBag = typeof(IPropertyBag).GUID;
                mon.BindToStorage(null, null, ref cLSID_PropertyBag, out objPropBagCam);
                if (((IPropertyBag)objPropBagCam).Read(sPropName, out retval, null) < 0)
                    return false;

                value = (T)retval;
                return true;
            }
            catch { return false; }
            finally
            {
                if (objPropBagCam != null && Marshal.IsComObject(objPropBagCam)) Marshal.ReleaseComObject(objPropBagCam);
            }
        }
        #endregion

        #region IFilterGraph Extensions

        /// <summary>
        /// Tries each unconnected output pin of source against each unconnected input pin of dest,
        /// in enumeration order, and returns the HRESULT of the first pair IGraphBuilder.Connect
        /// accepts; Connect may insert intermediate filters. A failed attempt moves on to the next
        /// pair, and E_FAIL means none succeeded.
        /// </summary>
        public static int ConnectDirect(this IGraphBuilder graphBuilder, IBaseFilter source, IBaseFilter dest)
        {
            foreach (var outputPin in source.GetOutputPins())
            {
                IPin inPin;
                int hr = outputPin.ConnectedTo(out inPin);
                if (hr == VFW_E_NOT_CONNECTED)
                {
                    foreach (var inputPin in dest.GetInputPins())
                    {
                        hr = inputPin.ConnectedTo(out inPin);
                        if (hr == VFW_E_NOT_CONNECTED)
                        {
                            hr = graphBuilder.Connect(outputPin, inputPin);
                            if (hr >= 0)
                                return hr;
                        }
                    }
                }
            }
            return E_FAIL;
        }

        #endregion
       
        #region IBaseFilter Extensions

        /// <summary>
        /// Lazy: EnumPins runs on the first MoveNext. Next refills the one-element array and
        /// returns 0 while a pin was fetched; S_FALSE at the end stops the loop. Pins are yielded
        /// without being released here.
        /// </summary>
        public static IEnumerable<IPin> GetPins(this IBaseFilter filter)
        {
            IPin[] pinPtr = new IPin[1];
            IEnumPins ppEnum;
            DsError.ThrowExceptionForHR(filter.EnumPins(out ppEnum));
            try
            {
                while (ppEnum.Next(1, pinPtr, IntPtr.Zero) == 0)
                {
                    var pin = pinPtr[0];
                    yield return pin;
                }
            }
            finally
            {
                if (Marshal.IsComObject(ppEnum)) Marshal.ReleaseComObject(ppEnum);
            }
        }
        
        /// <summary>
        /// Keeps pins whose QueryPinInfo direction is Input; a failing query throws
        /// mid-enumeration.
        /// </summary>
        public static IEnumerable<IPin> GetInputPins(this IBaseFilter filter)
        {
            foreach (var pin in filter.GetPins())
            {
                PinInfo pInfo;
                DsError.ThrowExceptionForHR(pin.QueryPinInfo(out pInfo));
                if (pInfo.dir != PinDirection.Input)
                    continue;

                yield return pin;
            }
        }

        public static IEnumerable<IPin> GetOutputPins(this IBaseFilter filter)
        {
            foreach (var pin in filter.GetPins())
            {
                PinInfo pInfo;
                DsError.ThrowExceptionForHR(pin.QueryPinInfo(out pInfo));
                if (pInfo.dir != PinDirection.Output)
                    continue;

                yield return pin;
            }
        }

        /// <summary>
        /// Each media type is freed with DsUtils.FreeAMMediaType as soon as the consumer asks for
        /// the next one or stops, so a caller must copy anything it keeps before advancing.
        /// </summary>
        public static IEnumerable<AMMediaType> GetPreferredMediaTypes(this IPin pin)
        {
            IEnumMediaTypes ppEnum;
            pin.EnumMediaTypes(out ppEnum);
            AMMediaType[] mtPtr = new AMMediaType[1];
            while (ppEnum.Next(1, mtPtr, IntPtr.Zero) == 0)
            {
                try
                {
                    var mt = mtPtr[0];
                    yield return mt;
                }
                finally
                {
                    DsUtils.FreeAMMediaType(mtPtr[0]);
                }
            }
        }

        public static IEnumerable<AMMediaType> GetStreamCaps(this IPin pin)
        {
            var streamConfig = pin as IAMStreamConfig;
            if (!(pin is IAMStreamConfig))
                throw new Exception("Error querrying IAMStreamConfig");

            return streamConfig.GetStreamCaps();
        }

        /// <summary>
        /// Yields the media type for each capability index 0..count-1. The size from
        /// GetNumberOfCapabilities sizes one unmanaged scratch buffer reused by every GetStreamCaps
        /// call. Each media type is freed when iteration advances, and the buffer when enumeration
        /// ends or is disposed.
        /// </summary>
        public static IEnumerable<AMMediaType> GetStreamCaps(this IAMStreamConfig streamConfig)
        {
            int count;
            int size;
            streamConfig.GetNumberOfCapabilities(out count, out size);

            var taskMemPointer = Marshal.AllocHGlobal(size);

            try
            {
                for (int i = 0; i < count; ++i)
                {
                    AMMediaType mt;
                    DsError.ThrowExceptionForHR(streamConfig.GetStreamCaps(i, out mt, taskMemPointer));
                    try
                    {
                        yield return mt;
                    }
                    finally
                    {
                        DsUtils.FreeAMMediaType(mt);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(taskMemPointer);
            }
        }

        /// <summary>
        /// Flattens the capabilities of every output pin; an output pin without IAMStreamConfig
        /// makes the enumeration throw when it is reached.
        /// </summary>
        public static IEnumerable<AMMediaType> GetOutputStreamCaps(this IBaseFilter filter)
        {
            return filter.GetOutputPins().SelectMany(pin => pin.GetStreamCaps());
        }

        #endregion
    }

    public class DirectShowException : Exception
    {
        const int E_FAIL = -2147467259;

        [DllImport("quartz.dll", EntryPoint = "AMGetErrorTextW", CharSet = CharSet.Unicode)]
        [SuppressUnmanagedCodeSecurity]
        static extern int AMGetErrorText(int hr, System.Text.StringBuilder buf, int max);

        /// <summary>
        /// Returns for any non-negative HRESULT, success codes such as S_FALSE included. Otherwise
        /// it asks quartz.dll for message text (up to 256 characters), falls back to
        /// Marshal.GetExceptionForHR when none comes back, and throws a DirectShowException whose
        /// inner exception carries that text and whose ErrorCode keeps hr.
        /// </summary>
        public static void ThrowExceptionForHR(string message, int hr)
        {
            if (hr >= 0)
                return;

            Exception temp;
            var builder = new System.Text.StringBuilder(256, 256);
            int length;
            try
            {
                length = AMGetErrorText(hr, builder, 256);
            }
            catch (DllNotFoundException)
            {
                // No quartz on this system: the runtime's mapping below gives the text.
                length = 0;
            }

            if (length > 0)
            {
                temp = new COMException(builder.ToString(), hr);
            }
            else
            {
                temp = Marshal.GetExceptionForHR(hr);
            }

            throw new DirectShowException(message, hr, temp);
        }

        public DirectShowException(string message, int hr = E_FAIL, Exception innerException = null)
            : base(message, innerException)
        {
            this.ErrorCode = hr;
        }

        public int ErrorCode { get; private set; }
    }
}
