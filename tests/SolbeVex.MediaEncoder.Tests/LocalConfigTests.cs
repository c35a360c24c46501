/*
 * Checks that ConfigMigrator turns the old StationManager.ini and VideoEncoderConfig.xml into the
 * MediaEncoderConfig.xml of a storage folder. It also checks that LocalConfig keeps device choices
 * per station, mount and track. Each check reloads through load, which builds a new LocalConfig on
 * the saved file, so only what was written to disk is seen.
 */
using System;
using System.IO;
using MediaCommon.Audio;
using MediaCore.Devices;
using SolbeVex.MediaEncoder.Config;
using SolbeVex.MediaEncoder.Config.Local;
using SolbeVex.MediaEncoder.Config.Local.Audio;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    [Collection("MediaEncoder")]
    public class LocalConfigTests
    {
        private readonly Fixture fixture;

        public LocalConfigTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void MigratesTheOldConfigOnceAndKeepsTheDevicesPerStationMountAndTrack()
        {
            // The old files lie two folders above the add-in assembly, here the fixture's temp folder.
            var ini = Path.Combine(fixture.Temp, "StationManager.ini");
            var oldConfig = Path.Combine(fixture.Temp, "VideoEncoderConfig.xml");
            var storage = Path.Combine(fixture.Temp, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(storage);
            // Tab-separated line whose third field, card-1, becomes DEMO's default audio device;
            // the second line is not in that form.
            File.WriteAllText(ini, "DEMO\t1\tcard-1\tx\r\nnot a station line\r\n");
            File.WriteAllText(oldConfig, "<VideoEncoderConfig><Stations><Station Id='ROCK'><Mounts><Mount Id='ROCK_VIDEO'><Media><Tracks>" +
                "<VideoTrack Id='2'><DeviceId>camera-1</DeviceId></VideoTrack></Tracks></Media></Mount></Mounts></Station></Stations></VideoEncoderConfig>");
            Func<LocalConfig> load = () =>
            {
                var local = new LocalConfig { Logger = fixture.Logger, Path = Path.Combine(storage, "MediaEncoderConfig.xml") };
                local.Initialize();
                return local;
            };
            try
            {
                new ConfigMigrator(storage) { Logger = fixture.Logger }.MigrateConfig();
                var config = load();
                Assert.Equal("card-1", config.GetDefaultAudioDeviceId("DEMO"));
                // Only the video device was given for ROCK_VIDEO, so its audio device is null.
                Assert.Equal("camera-1", config.GetMountVideoDeviceId("ROCK", "ROCK_VIDEO"));
                Assert.Null(config.GetMountAudioDeviceId("ROCK", "ROCK_VIDEO"));

                // Sets track 1 of DEMO_AAC to card-2 and saves a 16-bit, 2-channel, 48 kHz PCM
                // format for that device.
                config.SetDeviceId<AudioTrackLocalConfig>("DEMO", "DEMO_AAC", 1, "card-2");
                ((IDeviceConfigProvider<AudioFormat>)config).SaveDeviceConfig("card-2", new AudioFormat { Format = "PCM", Bits = 16, Channels = 2, Sampling = 48000 });

                // Once MediaEncoderConfig.xml exists the old files are not read again.
                File.WriteAllText(ini, "DEMO\t1\tcard-9\tx\r\n");
                // The ini now names card-9, yet card-1 must remain, which shows the migration was
                // skipped.
                new ConfigMigrator(storage) { Logger = fixture.Logger }.MigrateConfig();
                config = load();
                Assert.Equal("card-1", config.GetDefaultAudioDeviceId("DEMO"));
                Assert.Equal("card-2", config.GetMountAudioDeviceId("DEMO", "DEMO_AAC"));
                var format = ((IDeviceConfigProvider<AudioFormat>)config).LoadDeviceConfig("card-2");
                Assert.Equal(new[] { 16, 2, 48000 }, new[] { format.Bits, format.Channels, format.Sampling });

                // Ids are stored upper-cased, so a lower-case id finds the same station and mount.
                Assert.Equal("card-1", config.GetDefaultAudioDeviceId("demo"));
                Assert.Equal("card-2", config.GetMountAudioDeviceId("demo", "demo_aac"));
            }
            finally
            {
                // The old files lie in the shared temp folder, so they are removed to keep later
                // tests' migrations from reading them.
                File.Delete(ini);
                File.Delete(oldConfig);
            }
        }
    }
}
