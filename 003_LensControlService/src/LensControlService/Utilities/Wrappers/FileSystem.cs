using LensControlService.Interfaces;

using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// The programs' <see cref="IFileSystem"/>: the file system confined to the folders of <see cref="FileSystemSecurityOptions"/>.
/// </summary>
public sealed class FileSystem : SecureFileSystem
{
    public FileSystem(IOptions<FileSystemSecurityOptions> options)
        : base(options)
    {
    }
}
