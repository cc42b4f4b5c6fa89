/*
 * Acts as a key-value store in which each key names a file under the service program data
 * directory and the value is that file's full text. The constructor creates the directory if it is
 * absent. Every operation runs inside a retry loop of up to RetryCount attempts, spaced
 * RetryIntervalMilliseconds apart. A warning is logged for each failure, and the last error is
 * rethrown. The synchronous paths block the thread with Thread.Sleep, while the async ones await
 * Task.Delay. A per-path SemaphoreSlim guards each file access, and the enum overloads store a
 * value's text and parse it back.
 */
using System.Collections.Concurrent;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public sealed class ProgramDataDatabase : IKeyValueDatabase
{
    /// <summary>
    /// With a RetryCount of zero or less, no loop body runs. The reads then return an empty string,
    /// and Save, SaveAsync and Delete do nothing.
    /// </summary>
    private readonly int retries;
    private readonly int retryIntervalMilliseconds;
    private readonly string databasePath;
    private readonly ILogger<ProgramDataDatabase> logger;
    private readonly IFileSystem fileSystem;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> fileLockSemaphores = new();

    public ProgramDataDatabase(
        ILogger<ProgramDataDatabase> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IFileSystem fileSystem,
        IOptions<ProgramDataDatabaseOptions> databaseOptions)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        retries = databaseOptions.Value.RetryCount;
        retryIntervalMilliseconds = databaseOptions.Value.RetryIntervalMilliseconds;
        databasePath = constantsOptions.Value.ServiceProgramDataPath;

        if (!fileSystem.DirectoryExists(databasePath))
        {
            fileSystem.CreateDirectory(databasePath);
        }
    }

    private SemaphoreSlim GetOrCreateFileLock(string filePath)
    {
        return fileLockSemaphores.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
    }

    public string Read(string key)
    {
        // Keys go straight into Path.Combine. A rooted key makes Path.Combine return the key
        // itself, and a key with separators reaches a subfolder.
        var keyFilePath = Path.Combine(databasePath, key);

        logger.LogDebug("Reading {Key} from {KeyFilePath}", key, keyFilePath);

        // Stays empty when the file does not exist, because the action returns before reading.
        string result = "";
        Retry(retries, $"Could not read from {key}, retrying...", $"Could not read from {key}, giving up", () =>
        {
            if (!fileSystem.FileExists(keyFilePath)) return;

            var fileLock = GetOrCreateFileLock(keyFilePath);
            fileLock.Wait();
            try
            {
                result = fileSystem.ReadAllText(keyFilePath);
            }
            finally
            {
                fileLock.Release();
            }
        });

        return result;
    }

    public void Save(string key, string value)
    {
        logger.LogDebug("Saving into {Key}", key);

        var filePath = Path.Combine(databasePath, key);

        Retry(retries, $"Could not save into {key}, retrying...", $"Could not save into {key}, giving up", () =>
        {
            var fileLock = GetOrCreateFileLock(filePath);
            fileLock.Wait();
            try
            {
                fileSystem.WriteAllText(filePath, value);
            }
            finally
            {
                fileLock.Release();
            }
        });
    }

    public void Delete(string key)
    {
        logger.LogDebug("Removing {Key}", key);

        var filePath = Path.Combine(databasePath, key);

        Retry(retries, $"Could not remove {key}, retrying...", $"Could not remove {key}, giving up", () =>
        {
            var fileLock = GetOrCreateFileLock(filePath);
            fileLock.Wait();
            try
            {
                fileSystem.DeleteFile(filePath);
            }
            finally
            {
                fileLock.Release();
            }
        });
    }

    /// <summary>
    /// A blank stored value yields default(T), the zero value of the enum. Enum.Parse is
    /// case-sensitive, and its ArgumentException for unknown text is not caught here.
    /// </summary>
    public T Read<T>(string key) where T : struct, Enum
    {
        var value = Read(key);

        if (!string.IsNullOrWhiteSpace(value))
            return Enum.Parse<T>(value);

        return default(T);
    }

    public void Save<T>(string key, T value) where T : struct, Enum
    {
        // Interpolation writes the enum's ToString text, which Read<T> can parse back. For
        // example, a member named Auto is stored as "Auto", a flags combination as a comma list,
        // and an undefined value as its number.
        Save(key, $"{value}");
    }

    /// <summary>
    /// Trace with times = 3: the first failure logs a warning, decrements times to 2 and sleeps.
    /// The second failure decrements to 1 and sleeps. The third failure logs the warning and then
    /// the error, and rethrows. That makes three attempts and two sleeps, with the exception never
    /// passed to the logger.
    /// </summary>
    private void Retry(int times, string warningMessage, string errorMessage, Action action)
    {
        while (times > 0)
        {
            try
            {
                action();
                return;
            }
            catch
            {
                logger.LogWarning(warningMessage);
                if (times <= 1)
                {
                    logger.LogError(errorMessage);
                    throw;
                }
            }

            times--;
            Thread.Sleep(retryIntervalMilliseconds);
        }
    }

    /// <summary>
    /// Asynchronously saves a value into the file named by the specified key.
    /// </summary>
    /// <param name="key">The key naming the file that holds the value.</param>
    /// <param name="value">The value to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task SaveAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Saving into {Key}", key);

        var remainingRetries = retries;
        while (remainingRetries > 0)
        {
            try
            {
                var filePath = Path.Combine(databasePath, key);
                var fileLock = GetOrCreateFileLock(filePath);
                // The lock is awaited before the inner try, so the finally releases it only after
                // it was actually acquired.
                await fileLock.WaitAsync(cancellationToken);
                try
                {
                    await fileSystem.WriteAllTextAsync(filePath, value, cancellationToken);
                    // Leaves the loop after a successful write; the finally releases the lock
                    // before the exit.
                    break;
                }
                finally
                {
                    fileLock.Release();
                }
            }
            catch (Exception) when (remainingRetries > 1)
            {
                logger.LogWarning("Could not save into {Key}, retrying...", key);
                remainingRetries--;
                await Task.Delay(retryIntervalMilliseconds, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not save into {Key}, giving up", key);
                throw;
            }
        }
    }

    /// <summary>
    /// Asynchronously reads a value from the file named by the key.
    /// </summary>
    /// <param name="key">The key from which to read the value.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The value associated with the key, or an empty string if not found.</returns>
    public async Task<string> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Reading {Key} asynchronously", key);

        var remainingRetries = retries;
        while (remainingRetries > 0)
        {
            try
            {
                var filePath = Path.Combine(databasePath, key);
                if (fileSystem.FileExists(filePath))
                {
                    var fileLock = GetOrCreateFileLock(filePath);
                    await fileLock.WaitAsync(cancellationToken);
                    try
                    {
                        return await fileSystem.ReadAllTextAsync(filePath, cancellationToken);
                    }
                    finally
                    {
                        fileLock.Release();
                    }
                }
                // A missing file returns an empty string immediately, without any retry.
                return "";
            }
            catch (Exception) when (remainingRetries > 1)
            {
                logger.LogWarning("Could not read {Key}, retrying...", key);
                remainingRetries--;
                await Task.Delay(retryIntervalMilliseconds, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not read {Key}, giving up", key);
                throw;
            }
        }

        // Reachable only when the retry count is zero or less, because every loop pass either
        // returns or throws.
        return "";
    }
}
