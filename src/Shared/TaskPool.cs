namespace Braritro.Shared
{
    /// <summary>
    /// Runs each function on a thread of its own until Dispose cancels the pool and waits for them.
    /// </summary>
    public class TaskPool : ITaskPool, IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly List<Thread> threads = new List<Thread>();

        public bool Active => !cancellation.IsCancellationRequested;
        public bool IsCancellationRequested => cancellation.IsCancellationRequested;
        public CancellationToken CancellationToken => cancellation.Token;

        public void Run(Func<ITaskPool, Task> function)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    function(this).GetAwaiter().GetResult();
                }
                catch
                {
                }
            }) { IsBackground = true };

            lock (threads)
            {
                threads.Add(thread);
            }
            thread.Start();
        }

        public async Task DelayAsync(int milliseconds)
        {
            try
            {
                await Task.Delay(milliseconds, cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// A function that disposes its own pool is not waited for, as it would wait for itself.
        /// </summary>
        public void Dispose()
        {
            cancellation.Cancel();

            Thread[] started;
            lock (threads)
            {
                started = threads.ToArray();
            }
            foreach (var thread in started)
            {
                if (thread != Thread.CurrentThread) thread.Join();
            }
            GC.SuppressFinalize(this);
        }
    }
}
