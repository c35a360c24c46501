using System;
using Microsoft.Practices.Unity.Configuration;
using Unity;
using Xunit;

namespace SolbeVex.MediaEncoder.UI.Tests
{
    public class ProbeTests
    {
        [Fact]
        public void Probe()
        {
            var c = new UnityContainer();
            c.LoadConfiguration();
        }

        [Fact]
        public void Probe2()
        {
            var t = typeof(SolbeVex.MediaEncoder.UI.ViewModels.Tracks.AudioTrackViewModel);
            var o = Activator.CreateInstance(t);
        }

        [Fact]
        public void Probe3()
        {
            var o = new MediaUI.Mediators.CoreDeviceController();
        }

        [Fact]
        public void Probe4()
        {
            var o = new MediaUI.ViewModels.VideoCaptureDeviceViewModel();
        }
    }
}
