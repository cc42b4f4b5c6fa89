/*
 * Enters a read or a write lock on a ReaderWriterLockSlim when constructed and exits the same kind
 * of lock on Dispose, so a using block releases it even when its body throws.
 */
namespace DisplayManagerCore
{
    /// <summary>
    /// Holds a read or a write lock of a <see cref="ReaderWriterLockSlim"/> for the scope of a using block.
    /// </summary>
    public sealed class ReaderWriterLockScope : IDisposable
    {
        public enum LockType
        {
            Read,
            Write
        }

        private readonly ReaderWriterLockSlim _lock;
        private readonly LockType _lockType;

        public ReaderWriterLockScope(ReaderWriterLockSlim readerWriterLock, LockType lockType)
        {
            _lock = readerWriterLock ?? throw new ArgumentNullException(nameof(readerWriterLock));
            _lockType = lockType;
            if (lockType == LockType.Read)
            {
                _lock.EnterReadLock();
            }
            else
            {
                _lock.EnterWriteLock();
            }
        }

        /// <summary>
        /// The exit must happen on the thread that entered; ReaderWriterLockSlim throws
        /// SynchronizationLockException when a thread exits a lock it does not hold.
        /// </summary>
        public void Dispose()
        {
            if (_lockType == LockType.Read)
            {
                _lock.ExitReadLock();
            }
            else
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
