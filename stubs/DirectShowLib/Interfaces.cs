// Stand-in for DirectShowLib's declarations of the DirectShow COM interfaces (DirectShow is not
// available here): only the members that MediaCore and the Media Encoder call, implemented by the
// stand-in's managed filters, pins, samples and graphs in StandIn/.
using System;

namespace DirectShowLib
{
    /// <summary>
    /// Only EnumPins is declared here; DirectShowLib's IBaseFilter is a COM import that also has
    /// the IMediaFilter methods, FindPin, QueryFilterInfo, JoinFilterGraph and QueryVendorInfo.
    /// </summary>
    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IEnumPins
    {
        /// <summary>Returns 0 when a pin was fetched, 1 (S_FALSE) at the end.</summary>
        int Next(int cPins, IPin[] ppPins, IntPtr pcFetched);
    }

    public interface IEnumMediaTypes
    {
        int Next(int cMediaTypes, AMMediaType[] ppMediaTypes, IntPtr pcFetched);
    }

    public interface IPin
    {
        int ConnectedTo(out IPin ppPin);
        int QueryPinInfo(out PinInfo pInfo);
        int QueryId(out string Id);
        int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    /// <summary>
    /// Connect sits on IFilterGraph here, while DirectShowLib declares it on IGraphBuilder; its
    /// IFilterGraph also has RemoveFilter, EnumFilters, ConnectDirect, Disconnect and more.
    /// </summary>
    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    public interface IGraphBuilder : IFilterGraph
    {
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    /// <summary>
    /// No Pause, GetState or RenderFile here, unlike DirectShowLib's IMediaControl.
    /// </summary>
    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEventEx
    {
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
        int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
    }

    public interface IMediaSample
    {
        int GetPointer(out IntPtr ppBuffer);
        int GetSize();
        int GetTime(out long pTimeStart, out long pTimeEnd);
        int GetActualDataLength();
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool OneShot);
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IAMBufferNegotiation
    {
        int SuggestAllocatorProperties(AllocatorProperties pprop);
    }

    public interface IAMAudioInputMixer
    {
        int put_Enable(bool fEnable);
        int get_Enable(out bool pfEnable);
        int put_Mono(bool fMono);
        int get_Mono(out bool pfMono);
        int put_MixLevel(double Level);
        int get_MixLevel(out double pLevel);
        int put_Pan(double Pan);
        int get_Pan(out double pPan);
        int put_Loudness(bool fLoudness);
        int get_Loudness(out bool pfLoudness);
        int put_Treble(double Treble);
        int get_Treble(out double pTreble);
        int get_TrebleRange(out double pRange);
        int put_Bass(double Bass);
        int get_Bass(out double pBass);
        int get_BassRange(out double pRange);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
        int Get(VideoProcAmpProperty Property, out int lValue, out VideoProcAmpFlags Flags);
    }

    public interface IErrorLog
    {
    }

    public interface IPropertyBag
    {
        int Read(string pszPropName, out object pVar, IErrorLog pErrorLog);
    }
}

namespace DirectShowLib.DES
{
    /// <summary>Named by MediaCore's IAudMixerPin declaration only.</summary>
    public interface IPropertySetter
    {
    }
}
