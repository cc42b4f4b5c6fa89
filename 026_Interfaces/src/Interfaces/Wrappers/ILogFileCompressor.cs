using System.IO;

namespace LensControlService.Interfaces;

/// <summary>
/// Packs the service's and the devices' log files for upload.
/// </summary>
public interface ILogFileCompressor
{
    MemoryStream CompressTC10LogFiles();
    bool WriteMIRIVOLogArchive();
    MemoryStream CompressLatestLogFiles();
}
