using System.Collections.Concurrent;

namespace Braritro.Shared.Concurrent
{
    /// <summary>
    /// A queue whose reader waits a given time for the next item.
    /// </summary>
    public class ConcurrentQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> items = new BlockingCollection<T>();

        public void Enqueue(T item) => items.Add(item);

        /// <summary>
        /// The next item, or default when none came within the timeout.
        /// </summary>
        public T? TryDequeue(int millisecondsTimeout) => items.TryTake(out var item, millisecondsTimeout) ? item : default;

        public void Dispose()
        {
            items.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
