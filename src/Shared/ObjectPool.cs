namespace Braritro.Shared
{
    /// <summary>
    /// Hands out its objects in turn, creating each on first use; nothing is returned to it, so an
    /// object is handed out again only after capacity others.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        private readonly T?[] items;
        private readonly Func<T> factory;
        private int next;

        public ObjectPool(int capacity, Func<T> factory)
        {
            items = new T?[capacity];
            this.factory = factory;
        }

        public T Get()
        {
            var index = next;
            next = (next + 1) % items.Length;
            return items[index] ??= factory();
        }
    }
}
