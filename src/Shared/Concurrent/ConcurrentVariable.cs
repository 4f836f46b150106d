namespace Braritro.Shared.Concurrent
{
    /// <summary>
    /// A value that threads read and change under a lock.
    /// </summary>
    public class ConcurrentVariable<T> : IDisposable
    {
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
        private T value;

        public ConcurrentVariable(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get
            {
                locker.EnterReadLock();
                try
                {
                    return value;
                }
                finally
                {
                    locker.ExitReadLock();
                }
            }
            set => Change(_ => true, value);
        }

        /// <summary>
        /// Sets the value only when the condition holds for the current one.
        /// </summary>
        public void Change(Func<T, bool> condition, T value)
        {
            locker.EnterWriteLock();
            try
            {
                if (condition(this.value)) this.value = value;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void Dispose()
        {
            locker.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
