/*
 * Packs a batch of chunks into as few frames as the buffer allows, each frame a 4-byte length
 * followed by the chunks' bytes back to back. BeginCreate sets up a batch, and each Next call
 * fills Buffer with the next frame and returns its size, or 0 when the batch is done.
 */
using Braritro.Shared.Storages.Details;

namespace Braritro.Feed.Client
{
    internal class TrainEncoder
    {
        private ClientConnectionChunk[] chunks;
        private int chunksCount;
        private int currentChunk;
        private int length;
        private int offset;

        public TrainEncoder(int bufferSize)
        {
            Buffer = new byte[bufferSize];
        }

        public byte[] Buffer { get; private set; }

        public void BeginCreate(ClientConnectionChunk[] chunks, int count)
        {
            this.chunks = chunks;
            chunksCount = count;
            currentChunk = 0;
            length = 0;
            // The first 4 bytes stay reserved for the frame length.
            offset = 4;
        }

        public int Next()
        {
            while (currentChunk < chunksCount)
            {
                int chunkLen = chunks[currentChunk].Data.Length;

                // A 4-byte chunk is never merged: pending data goes out first, then a frame
                // holding only a zero length, without the chunk's own bytes, is returned alone.
                if (chunkLen == 4)
                {
                    if (length > 0)
                    {
                        break;
                    }
                    FastBitConverter.WriteInt(Buffer, 0, 0);
                    length = 0;
                    offset = 4;
                    currentChunk++;
                    return 4;
                }
                else
                {
                    // With the 32768-byte buffer, chunks of 20000 and 15000 bytes give a
                    // 20004-byte frame, then a 15004-byte one; a lone 40000-byte chunk grows
                    // Buffer to 40004 bytes, a size it keeps for later batches.
                    if (offset + chunkLen > Buffer.Length && length > 0)
                    {
                        break;
                    }
                    else
                    {
                        if (offset + chunkLen > Buffer.Length)
                        {
                            Buffer = new byte[offset + chunkLen];
                        }
                        Array.Copy(chunks[currentChunk].Data, 0, Buffer, offset, chunkLen);
                        length += chunkLen;
                        offset += chunkLen;
                        currentChunk++;
                    }
                }
            }

            if (length > 0)
            {
                FastBitConverter.WriteInt(Buffer, 0, length);
                var result = length + 4;
                length = 0;
                offset = 4;
                return result;
            }
            else
            {
                return 0;
            }
        }
    }
}
