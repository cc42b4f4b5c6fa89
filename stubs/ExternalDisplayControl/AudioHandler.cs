// Stand-in for the monitor-control kit's audio handler (DisplayControlsV2.AudioHandler): the master
// volume and mute of the system's audio endpoint (Core Audio on Windows), held in memory here.
using System;

namespace IXVEVO.ExternalDisplayControl
{
    public class AudioHandler
    {
        private float _volume = 30;
        private bool _mute;

        /// <summary>Master volume, 0 to 100.</summary>
        public float GetMasterVolume() => _volume;

        public void SetMasterVolume(int volume) => _volume = Math.Max(0, Math.Min(100, volume));

        public bool GetMasterVolumeMute() => _mute;

        public void SetMasterVolumeMute(bool mute) => _mute = mute;
    }
}
