using System;
using System.Collections.Generic;

namespace SmConnect.ServiceWrappers
{
    /// <summary>
    /// A Media Encoder instance, whatever its version: its stations and sound cards, found once
    /// Connect starts its service finder.
    /// </summary>
    public interface IMeServiceWrapper : IServiceWrapper
    {
        Version Version { get; }

        void Connect();

        List<SoundCardInfo> GetSoundCards();

        string GetSoundCard(string stationName);

        void SetSoundCard(string stationName, string soundCardId);

        double GetMasterVolume(string soundCardId);

        void SetMasterVolume(string soundCardId, double volume);

        event Action<string> StationAdded;

        event Action<string> StationRemoved;

        event Action<string> SoundCardAdded;

        event Action<string> SoundCardRemoved;
    }
}
