/*
 * Holds a list of Pid and MaxVersion pairs, empty by default; SilentAudio is a record, so two
 * entries compare by value.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class SilentAudioOptions
{
    public List<SilentAudio> DevicesData { get; set; } = [];
}

public record SilentAudio
{
    public string Pid { get; set; } = "";
    public string MaxVersion { get; set; } = "";
}
