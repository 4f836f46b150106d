namespace Braritro.Feed.Client
{
    /// <summary>
    /// One encoded payload ready to send. A creation time is set only on chunks that should count
    /// toward delay statistics.
    /// </summary>
    public class ClientConnectionChunk
    {
        public ClientConnectionChunk(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }

        public DateTime? TickCreationTimeUtc { get; private set; }

        public void SetTime(DateTime tickCreationTimeUtc)
        {
            TickCreationTimeUtc = tickCreationTimeUtc;
        }
    }
}
