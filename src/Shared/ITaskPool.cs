namespace Braritro.Shared
{
    /// <summary>
    /// What a function started by a TaskPool sees of it: whether the pool still runs, and a delay
    /// that ends early once the pool is disposed.
    /// </summary>
    public interface ITaskPool
    {
        bool Active { get; }
        bool IsCancellationRequested { get; }
        CancellationToken CancellationToken { get; }
        Task DelayAsync(int milliseconds);
    }
}
