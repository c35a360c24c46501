/*
 * Defines capture devices in two layers. The non-generic interface covers setup, default settings,
 * graph connection and restart. The generic one adds a typed sample event, selectable input
 * formats and typed capture settings.
 */
using System;
using System.Collections.Generic;
using MediaCommon.Events;
using MediaCore.Graphs;

namespace MediaCore.Devices
{
    public interface ICaptureDevice : IDevice, IDisposable
    {
        void Initialize();
        void SetDefaultCaptureSettings();
        void ConnectGraph(GraphBase graph);
        void DisconnectGraph(GraphBase graph);
        void StartBridge();
        void RestartDevice();
    }

    public interface ICaptureDevice<TCaptureSettings, TInputFormat> : ICaptureDevice
    {
        event EventHandler<SampleEventArgs<TInputFormat>> SampleReceived;
        TInputFormat SelectedInputFormat { get; set; }
        List<TInputFormat> InputFormats { get; }
        TCaptureSettings CaptureSettings { get; set; }
    }
}
