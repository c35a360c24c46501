// Part of the DirectShow stand-in: the base of its filters, their pins and media samples. Media
// flows by push: a source filter's thread delivers each sample through the connected pins, and
// every filter handles it on that thread before the call returns (so a sample, and the pointer
// GetPointer gives, is valid until the delivery returns). A filter that is not running drops
// what it receives, as a stopped DirectShow filter refuses samples.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib.StandIn
{
    public abstract class Filter : IBaseFilter
    {
        private readonly List<Pin> pins = new List<Pin>();

        protected Filter(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }

        public FilterGraph Graph { get; internal set; }

        /// <summary>Whether the filter takes samples: it is paused or running.</summary>
        public bool IsRunning { get; private set; }

        public IList<Pin> Pins
        {
            get
            {
                lock (pins)
                {
                    return pins.ToArray();
                }
            }
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new PinEnumerator(Pins.ToArray<IPin>());
            return HResults.S_OK;
        }

        protected T AddPin<T>(T pin) where T : Pin
        {
            lock (pins)
            {
                pins.Add(pin);
            }

            return pin;
        }

        protected Pin AddPin(PinDirection direction, string name)
        {
            return AddPin(new Pin(this, direction, name));
        }

        /// <summary>Takes samples from now on, before any source of the graph runs.</summary>
        public void Pause()
        {
            IsRunning = true;
        }

        public virtual void Run()
        {
            IsRunning = true;
        }

        public virtual void Stop()
        {
            IsRunning = false;
        }

        /// <summary>Breaks every connection of this filter (a filter leaving its graph).</summary>
        public void DisconnectAll()
        {
            foreach (var pin in Pins)
            {
                pin.Disconnect();
            }
        }

        /// <summary>The type an output pin offers, or null while it cannot tell yet.</summary>
        protected internal virtual AMMediaType GetMediaType(Pin output)
        {
            return null;
        }

        protected internal virtual bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return true;
        }

        protected internal virtual void OnConnected(Pin pin)
        {
        }

        protected internal virtual void Receive(Pin input, MediaSample sample)
        {
        }
    }

    public class Pin : IPin
    {
        public Pin(Filter filter, PinDirection direction, string name)
        {
            Filter = filter;
            Direction = direction;
            Name = name;
        }

        public Filter Filter { get; private set; }

        public PinDirection Direction { get; private set; }

        public string Name { get; private set; }

        public Pin Peer { get; private set; }

        /// <summary>The type of the connection; this pin's own copy.</summary>
        public AMMediaType MediaType { get; private set; }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = Peer;
            return Peer == null ? HResults.VFW_E_NOT_CONNECTED : HResults.S_OK;
        }

        public int QueryPinInfo(out PinInfo pInfo)
        {
            pInfo = new PinInfo { filter = Filter, dir = Direction, name = Name };
            return HResults.S_OK;
        }

        public int QueryId(out string Id)
        {
            Id = Name;
            return HResults.S_OK;
        }

        public int EnumMediaTypes(out IEnumMediaTypes ppEnum)
        {
            var mediaType = Direction == PinDirection.Output ? Filter.GetMediaType(this) : null;
            ppEnum = new MediaTypeEnumerator(mediaType == null ? new AMMediaType[0] : new[] { mediaType });
            return HResults.S_OK;
        }

        /// <summary>Connects this output pin to an input pin with the type the filter offers.</summary>
        public int Connect(Pin input)
        {
            if (Direction != PinDirection.Output || input.Direction != PinDirection.Input)
            {
                return HResults.VFW_E_INVALID_DIRECTION;
            }

            if (Peer != null || input.Peer != null)
            {
                return HResults.VFW_E_ALREADY_CONNECTED;
            }

            var mediaType = Filter.GetMediaType(this);
            if (mediaType == null || !input.Filter.CheckInput(input, mediaType))
            {
                DsUtils.FreeAMMediaType(mediaType);
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }

            Peer = input;
            MediaType = mediaType;
            input.Peer = this;
            input.MediaType = MediaTypeBuilder.Copy(mediaType);
            Filter.OnConnected(this);
            input.Filter.OnConnected(input);
            return HResults.S_OK;
        }

        public void Disconnect()
        {
            var peer = Peer;
            if (peer == null)
            {
                return;
            }

            Peer = null;
            peer.Peer = null;
            DsUtils.FreeAMMediaType(MediaType);
            DsUtils.FreeAMMediaType(peer.MediaType);
            MediaType = null;
            peer.MediaType = null;
        }

        /// <summary>Hands a sample to the connected input pin, if its filter runs.</summary>
        public void Deliver(MediaSample sample)
        {
            var peer = Peer;
            if (peer != null && peer.Filter.IsRunning)
            {
                peer.Filter.Receive(peer, sample);
            }
        }
    }

    public class MediaSample : IMediaSample, IDisposable
    {
        private GCHandle handle;

        public MediaSample(byte[] buffer, int length, long start, long end, bool syncPoint = true)
        {
            Buffer = buffer;
            ActualLength = length;
            Start = start;
            End = end;
            SyncPoint = syncPoint;
        }

        public byte[] Buffer { get; private set; }

        public int ActualLength { get; private set; }

        public long Start { get; private set; }

        public long End { get; private set; }

        public bool SyncPoint { get; private set; }

        public int GetPointer(out IntPtr ppBuffer)
        {
            if (!handle.IsAllocated)
            {
                handle = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
            }

            ppBuffer = handle.AddrOfPinnedObject();
            return HResults.S_OK;
        }

        public int GetSize()
        {
            return Buffer.Length;
        }

        public int GetTime(out long pTimeStart, out long pTimeEnd)
        {
            pTimeStart = Start;
            pTimeEnd = End;
            return HResults.S_OK;
        }

        public int GetActualDataLength()
        {
            return ActualLength;
        }

        /// <summary>Data as a new array of its actual length.</summary>
        public byte[] ToArray()
        {
            var data = new byte[ActualLength];
            System.Buffer.BlockCopy(Buffer, 0, data, 0, ActualLength);
            return data;
        }

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    /// <summary>One input, one output; by default the output has the input's type.</summary>
    public abstract class TransformFilter : Filter
    {
        protected TransformFilter(string name)
            : base(name)
        {
            Input = AddPin(PinDirection.Input, "In");
            Output = AddPin(PinDirection.Output, "Out");
        }

        protected Pin Input { get; private set; }

        protected Pin Output { get; private set; }

        protected internal override AMMediaType GetMediaType(Pin output)
        {
            return Input.MediaType == null ? null : GetOutputType(Input.MediaType);
        }

        protected virtual AMMediaType GetOutputType(AMMediaType input)
        {
            return MediaTypeBuilder.Copy(input);
        }

        protected internal override void Receive(Pin input, MediaSample sample)
        {
            var output = Transform(sample);
            try
            {
                Output.Deliver(output);
            }
            finally
            {
                if (output != sample)
                {
                    output.Dispose();
                }
            }
        }

        /// <summary>The sample to deliver: the same one, or a new one.</summary>
        protected virtual MediaSample Transform(MediaSample sample)
        {
            return sample;
        }
    }

    /// <summary>A filter whose thread produces samples in real time while the graph runs.</summary>
    public abstract class SourceFilter : Filter
    {
        private Thread thread;
        private volatile bool streaming;

        protected SourceFilter(string name)
            : base(name)
        {
        }

        public override void Run()
        {
            base.Run();
            if (thread != null)
            {
                return;
            }

            streaming = true;
            thread = new Thread(Stream) { IsBackground = true, Name = Name };
            thread.Start();
        }

        public override void Stop()
        {
            streaming = false;
            var streamThread = thread;
            if (streamThread != null && streamThread != Thread.CurrentThread)
            {
                streamThread.Join();
            }

            thread = null;
            base.Stop();
        }

        /// <summary>The sample that starts at the given stream time (100 ns units).</summary>
        protected abstract MediaSample CreateSample(long start);

        /// <summary>The error that ended streaming, as a DirectShow filter aborts its stream on one.</summary>
        public Exception StreamError { get; private set; }

        private void Stream()
        {
            var clock = Stopwatch.StartNew();
            long position = 0;
            while (streaming)
            {
                using (var sample = CreateSample(position))
                {
                    try
                    {
                        foreach (var pin in Pins.Where(p => p.Direction == PinDirection.Output))
                        {
                            pin.Deliver(sample);
                        }
                    }
                    catch (Exception ex)
                    {
                        StreamError = ex;
                        Trace.TraceError("{0}: streaming aborted: {1}", Name, ex);
                        return;
                    }

                    position = sample.End;
                }

                var wait = position - clock.Elapsed.Ticks;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromTicks(wait));
                }
            }
        }
    }

    internal class PinEnumerator : ArrayEnumerator<IPin>, IEnumPins
    {
        public PinEnumerator(IPin[] pins)
            : base(pins)
        {
        }
    }

    internal class MediaTypeEnumerator : ArrayEnumerator<AMMediaType>, IEnumMediaTypes
    {
        public MediaTypeEnumerator(AMMediaType[] mediaTypes)
            : base(mediaTypes)
        {
        }
    }

    /// <summary>The Next of the DirectShow enumerators, over a fixed array.</summary>
    internal abstract class ArrayEnumerator<T>
    {
        private readonly T[] items;
        private int index;

        protected ArrayEnumerator(T[] items)
        {
            this.items = items;
        }

        public int Next(int count, T[] fetchedItems, IntPtr pcFetched)
        {
            var fetched = 0;
            while (fetched < count && index < items.Length)
            {
                fetchedItems[fetched++] = items[index++];
            }

            if (pcFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcFetched, fetched);
            }

            return fetched == count ? HResults.S_OK : HResults.S_FALSE;
        }
    }
}
