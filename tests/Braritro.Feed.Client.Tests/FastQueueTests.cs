/*
 * Pushing 1 and then the first two of {2, 3, 4} must give one TryTake returning 1, 2, 3; a second
 * TryTake on the now empty queue times out with false.
 */
using Xunit;

namespace Braritro.Feed.Client.Tests
{
    public class FastQueueTests
    {
        [Fact]
        public void ItemsComeOutInOrder_AndAnEmptyQueueTimesOut()
        {
            using var queue = new FastQueue<int>();
            queue.Push(1);
            queue.Push(new[] { 2, 3, 4 }, 2);

            Assert.True(queue.TryTake(1000, out var items));
            Assert.Equal(new[] { 1, 2, 3 }, items);
            Assert.False(queue.TryTake(50, out _));
        }
    }
}
