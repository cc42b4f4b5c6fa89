/*
 * Declares a disposable system audio device. It exposes audio sessions, ids, friendly name and
 * container id, activation marking, muting that reports a bool, and volume steps.
 */
using CallControl.Softphones;
using System;
using System.Collections.Generic;

namespace CallControl.Devices;

public interface ISystemAudioDevice : IDisposable
{
    IEnumerable<IDeviceAudioSession> Sessions { get; }
    string GetSystemAudioDeviceId();
    string GetDeviceInterfaceFriendlyName();
    void SetActivated();
    void SetDeactivated();
    bool SetMuted(bool isMuted);
    void VolumeUp();
    void VolumeDown();
    Guid? GetContainerId();
}
