/*
 * Double-buffered queue for one consumer: producers add to the current write list under a lock and
 * signal an event, and TryTake waits for that signal, swaps in the other list and returns the
 * filled one whole. One wake-up can deliver many items, because the auto-reset event does not
 * count pushes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Braritro.Feed.Client
{
    public class FastQueue<T> : IDisposable
    {
        private readonly AutoResetEvent waitEvent = new AutoResetEvent(false);
        private readonly object locker = new object();
        private readonly List<T> buffer1;
        private readonly List<T> buffer2;
        /// <summary>
        /// 0 while buffer1 is the write list, 1 while buffer2 is.
        /// </summary>
        private int mode = 0;
        private List<T> writebuffer;
        private bool disposed = false;

        public FastQueue(int capacity = 256)
        {
            buffer1 = new List<T>(capacity);
            buffer2 = new List<T>(capacity);
            writebuffer = buffer1;
        }

        public void Push(T item)
        {
            lock (locker)
            {
                if (disposed) return;
                writebuffer.Add(item);
                waitEvent.Set();
            }
        }

        public void Push(T[] items, int itemsCount)
        {
            lock (locker)
            {
                if (disposed) return;
                writebuffer.AddRange(items.AsSpan(0, itemsCount));
                waitEvent.Set();
            }
        }

        /// <summary>
        /// The returned list becomes the write list again at the next successful take and is
        /// cleared then, so the caller must finish with it first. A timeout, or a signal when the
        /// buffer is empty, returns false with null.
        /// </summary>
        public bool TryTake(int millisecondsTimeout, [NotNullWhen(true)] out List<T>? items)
        {
            if (waitEvent.WaitOne(millisecondsTimeout))
            {
                lock (locker)
                {
                    if (writebuffer.Count > 0)
                    {
                        items = writebuffer;
                        mode ^= 1;
                        writebuffer = mode == 0 ? buffer1 : buffer2;
                        writebuffer.Clear();
                        return true;
                    }
                }
            }

            items = null;
            return false;
        }

        public void Dispose()
        {
            lock (locker)
            {
                // From here on, Push calls return without adding anything.
                disposed = true;
            }
            waitEvent.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
