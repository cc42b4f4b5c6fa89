/*
 * Stores objects as JSON text, one file per object, in a given directory or by default in the
 * configured program data path. Saves and reads of the same path are serialized by a per-path
 * SemaphoreSlim taken from a dictionary that all calls on the instance share. The lock covers only
 * the file I/O, not JSON serialization or parsing. SaveAsync writes a uniquely named temp file and
 * then replaces the target, while Save writes the target in place. Reads return a new T when the
 * file is missing, holds JSON null, or cannot be parsed. After a parse failure the file is copied
 * to a timestamped .corrupted backup and deleted, so the next read starts empty.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public sealed class JsonObjectDatabase : IObjectDatabase
{
    private readonly ILogger<JsonObjectDatabase> logger;
    private readonly IFileSystem fileSystem;
    private readonly string programDataPath;
    /// <summary>
    /// Keyed by the combined path string, so two spellings of one path get separate locks. Entries
    /// are never removed, so one semaphore per distinct path lives as long as the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> fileLockSemaphores;

    public JsonObjectDatabase(
        ILogger<JsonObjectDatabase> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IFileSystem fileSystem)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        programDataPath = constantsOptions.Value.ProgramDataPath;
        fileLockSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
    }

    private SemaphoreSlim GetOrCreateFileLock(string filePath)
    {
        // Initial and maximum count of 1 make each semaphore a non-reentrant mutex. GetOrAdd may
        // run the factory more than once under contention, but every caller receives the single
        // stored instance.
        return fileLockSemaphores.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
    }

    /// <inheritdoc />
    public void Save<T>(T instance, string fileName, string directory = "") where T : class
    {
        // A null, empty or whitespace directory falls back to programDataPath. The same fallback
        // is used by every public method here.
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        // Blank or whitespace names skip GetFileName and are combined as given.
        var actualFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;

        var filePath = fileSystem.Combine(directory, actualFileName);

        // Serializing before the lock is taken keeps the lock held only for the write itself.
        var data = JsonSerializer.Serialize(instance);

        var fileLock = GetOrCreateFileLock(filePath);
        // Blocking wait on the same semaphore that the async methods await. Sync and async callers
        // on one path therefore exclude each other.
        fileLock.Wait();
        try
        {
            logger.LogTrace("Saving {Name} to {FilePath}", typeof(T).Name, filePath);
            // Overwrites the target directly, with no temp-file step as in SaveAsync.
            fileSystem.WriteAllText(filePath, data);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken,
        string directory = "") where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        var actualFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;

        var filePath = fileSystem.Combine(directory, actualFileName);

        // The temp name is the target path plus a GUID in "N" format and ".tmp". Concurrent saves
        // of the same target therefore never write to the same temp file.
        var tempFilePath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        var data = JsonSerializer.Serialize(instance);

        var fileLock = GetOrCreateFileLock(filePath);
        // No cancellation token is passed here, so a cancelled save still waits for the lock.
        // Cancellation is first observed by the write.
        await fileLock.WaitAsync();
        try
        {
            logger.LogTrace("Asynchronously saving {TypeName} to {FilePath}",
                typeof(T).Name, filePath);

            // Write to temp file first
            await fileSystem.WriteAllTextAsync(tempFilePath, data, cancellationToken);

            // Replace destination: delete it first if it exists (cross-platform compatible)
            if (fileSystem.FileExists(filePath))
            {
                // Between this delete and the move, the target file does not exist and the data is
                // only in the temp file.
                fileSystem.DeleteFile(filePath);
            }

            fileSystem.MoveFile(tempFilePath, filePath);

            logger.LogTrace("Successfully saved {TypeName} to {FilePath}", typeof(T).Name, filePath);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation of the write, lands here. The temp file is
            // removed on a best-effort basis and the original exception is rethrown. The finally
            // block still releases the lock.
            logger.LogError(ex, "Failed to save {TypeName} to {FilePath}", typeof(T).Name, filePath);
            // Clean up temp file if it exists
            if (fileSystem.FileExists(tempFilePath))
            {
                try
                {
                    fileSystem.DeleteFile(tempFilePath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }

            throw;
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <inheritdoc />
    public T Read<T>(string fileName, string directory = "") where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var actualFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;

        var filePath = fileSystem.Combine(directory, actualFileName);

        // A missing file returns a fresh T without taking the lock or logging.
        if (!fileSystem.FileExists(filePath)) return new T();

        string data;
        var fileLock = GetOrCreateFileLock(filePath);
        fileLock.Wait();
        try
        {
            data = fileSystem.ReadAllText(filePath);
        }
        finally
        {
            fileLock.Release();
        }

        logger.LogTrace("Reading {Name} from {FilePath}", typeof(T).Name, filePath);
        
        try
        {
            // A file whose content is the JSON literal null deserializes to null and yields new
            // T() without a backup.
            return JsonSerializer.Deserialize<T>(data) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, 
                "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.", 
                typeof(T).Name, 
                filePath);
            
            // Runs after the lock has been released, so the backup copy and delete are not guarded
            // by the per-path semaphore.
            BackupCorruptedFile(filePath);
            return new T();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, 
                "Error reading {Name} from {FilePath}. Backing up and returning empty instance.", 
                typeof(T).Name, 
                filePath);
            
            BackupCorruptedFile(filePath);
            return new T();
        }
    }

    /// <inheritdoc />
    public async Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "")
        where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var actualFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;

        var filePath = fileSystem.Combine(directory, actualFileName);

        if (!fileSystem.FileExists(filePath))
            return new T();

        string data;
        var fileLock = GetOrCreateFileLock(filePath);
        // As in SaveAsync, the lock wait ignores the token. Cancellation is seen by
        // ReadAllTextAsync, and its exception propagates without a backup being made.
        await fileLock.WaitAsync();
        try
        {
            data = await fileSystem.ReadAllTextAsync(filePath, cancellationToken);
            logger.LogTrace("Reading {Name} from {FilePath}", typeof(T).Name, filePath);
        }
        finally
        {
            fileLock.Release();
        }
        
        try
        {
            return JsonSerializer.Deserialize<T>(data) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, 
                "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.", 
                typeof(T).Name, 
                filePath);
            
            // The token is passed into the backup. A cancelled Task.Run throws inside the backup's
            // own try, where it is logged and swallowed, so the read still returns new T().
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            return new T();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, 
                "Error reading {Name} from {FilePath}. Backing up and returning empty instance.", 
                typeof(T).Name, 
                filePath);
            
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            return new T();
        }
    }

    /// <summary>
    /// Backs up a corrupted file and removes it from the active location.
    /// </summary>
    /// <param name="filePath">The path to the corrupted file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task BackupCorruptedFileAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            // Local time to the second, so backups of one file are distinguished only at
            // one-second resolution.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = $"{filePath}.corrupted.{timestamp}.bak";
            
            logger.LogWarning("Backing up corrupted file from {FilePath} to {BackupPath}", filePath, backupPath);

            // Move to backup location
            await Task.Run(() =>
            {
                // Only the copy runs on the thread pool; the delete that follows runs on the
                // continuing thread. If the copy fails, the delete is skipped and the original
                // file stays in place.
                fileSystem.CopyFile(filePath, backupPath, false);
            }, cancellationToken);
            fileSystem.DeleteFile(filePath);

            logger.LogInformation("Successfully backed up and removed corrupted file. Backup: {BackupPath}", backupPath);
        }
        catch (Exception ex)
        {
            // Every backup error is swallowed so that the calling read can still return a new T.
            logger.LogError(ex, "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.", filePath);
        }
    }

    /// <summary>
    /// Backs up a corrupted file and removes it from the active location (synchronous version).
    /// </summary>
    /// <param name="filePath">The path to the corrupted file.</param>
    private void BackupCorruptedFile(string filePath)
    {
        try
        {
            // Same steps as the async version, with the copy done inline.
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = $"{filePath}.corrupted.{timestamp}.bak";
            
            logger.LogWarning("Backing up corrupted file from {FilePath} to {BackupPath}", filePath, backupPath);

            // Move to backup location
            fileSystem.CopyFile(filePath, backupPath, false);
            fileSystem.DeleteFile(filePath);

            logger.LogInformation("Successfully backed up and removed corrupted file. Backup: {BackupPath}", backupPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.", filePath);
        }
    }
}
