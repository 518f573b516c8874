namespace SolriRen;

/// <summary>
/// Helpers for the library's ReaderWriterLockSlim, for code whose finally block cannot know
/// whether the write lock was ever entered.
/// </summary>
internal static class ReaderWriterLockSlimExtensions
{
    /// <summary>
    /// Leaves the write lock only when the current thread holds it, so a finally block after an
    /// exception thrown before EnterWriteLock does not throw SynchronizationLockException.
    /// </summary>
    public static void ExitWriteLockIfHeld(this ReaderWriterLockSlim locker)
    {
        if (locker.IsWriteLockHeld)
            locker.ExitWriteLock();
    }

    /// <summary>
    /// Runs the action under the write lock and always leaves the lock afterwards.
    /// </summary>
    public static void ExecuteWithWriteLock(this ReaderWriterLockSlim locker, Action action)
    {
        locker.EnterWriteLock();
        try
        {
            action();
        }
        finally
        {
            locker.ExitWriteLockIfHeld();
        }
    }
}
