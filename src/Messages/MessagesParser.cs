/*
 * Converts messages to and from length-prefixed frames: a 4-byte length counting the type byte
 * plus payload, one type byte, then the payload. Control messages carry UTF-8 JSON written by
 * JsonSerialize and read by JsonDeserialize. Ticks use a binary layout of symbol bytes followed by
 * bid, ask and, in the extended type, a time value. Parse walks a buffer frame by frame, appending
 * decoded messages to the caller's list and taking tick objects from the supplied pool.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braritro.Shared;
using Braritro.Shared.Storages.Details;

namespace Braritro.Feed.Client.Messages;

public class MessagesParser
{
    /// <summary>
    /// Used in both directions: names are written in camelCase, matched case-insensitively on read,
    /// and null properties are left out.
    /// </summary>
    protected static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
    {
        // Чтобы поля/свойства сериализовались как "tickPoints" вместо "TickPoints".
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The length field counts the type byte too, so a 20-byte JSON body gives a 25-byte chunk
    /// whose length field is 21.
    /// </summary>
    protected static ClientConnectionChunk JsonSerialize<T>(T message) where T : Message
    {
        // 1. Сериализация в строку
        var jsonBody = JsonSerializer.Serialize(message, jsonSerializerOptions);

        // 2. Кодируем в UTF8 (без BOM)
        byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonBody);

        // 3. Сборка
        byte[] chunk = new byte[jsonBytes.Length + 5];

        // Копируем JSON данные (сдвигаем начало на 5 байт)
        Array.Copy(jsonBytes, 0, chunk, 5, jsonBytes.Length);

        // Пишем заголовок
        FastBitConverter.WriteInt(chunk, 0, jsonBytes.Length + 1);
        // The type byte comes from the message itself, which lets Parse route the frame back to
        // the matching JsonDeserialize call.
        chunk[4] = message.GetMessageType();

        return new ClientConnectionChunk(chunk);
    }
    /// <summary>
    /// Any decoding exception or a null result drops the frame without notice, and parsing of later
    /// frames continues.
    /// </summary>
    protected static void JsonDeserialize<T>(byte[] data, int offset, int size, List<Message> messages)
        where T : Message
    {
        try
        {
            string json = Encoding.UTF8.GetString(data, offset, size);

            T? result = JsonSerializer.Deserialize<T>(json, jsonSerializerOptions);
            if (result != null) messages.Add(result);
        }
        catch { }
    }

    public static ClientConnectionChunk CreateLoginChunk(LoginMessage message) => JsonSerialize(message);
    public static ClientConnectionChunk CreateLoginResultChunk(LoginResultMessage message) => JsonSerialize(message);
    public static ClientConnectionChunk CreateSubscribeChunk(SubscribeMessage message) => JsonSerialize(message);
    public static ClientConnectionChunk CreateUnsubscribeChunk(UnsubscribeMessage message) => JsonSerialize(message);
    public static ClientConnectionChunk CreatePingChunk(PingMessage message) => JsonSerialize(message);

    /// <summary>
    /// Header and symbol are filled, and the 24 trailing bytes for bid, ask and time are left zero;
    /// a 6-byte code such as EURUSD gives a 35-byte array with length field 31.
    /// </summary>
    public static byte[] CreateTickChunkTemplate(string code)
    {
        int symbolBytes = Encoding.UTF8.GetByteCount(code);
        // Длина пакета = тип + Bid + Ask + Time + байты кода
        byte[] chunk = new byte[4 + 1 + 8 + 8 + 8 + symbolBytes]; 

        FastBitConverter.WriteInt(chunk, 0, 1 + 8 + 8 + 8 + symbolBytes);
        chunk[4] = TickMessage.MessageTypeEx;
        Encoding.UTF8.GetBytes(code, 0, code.Length, chunk, 5);

        return chunk;
    }

    public static ClientConnectionChunk CreatePongChunk(PongMessage message) => JsonSerialize(message);
    /// <summary>
    /// Four zero bytes read as a length of 0, which makes Parse stop at this point.
    /// </summary>
    public static ClientConnectionChunk CreateFinalChunk() => new ClientConnectionChunk(new byte[4]);

    /// <summary>
    /// Only whole frames are decoded; a frame cut off at the end of the range, or a length of zero
    /// or less, ends the loop and the remaining bytes are left unread in this call.
    /// </summary>
    public static void Parse(byte[] data, int offset, int size, List<Message> output, ObjectPool<TickMessage> ticksPool)
    {
        int cursor = offset;
        int end = offset + size;

        while (cursor < end)
        {
            // Проверяем, хватит ли данных на длину пакета (4 байта int)
            if (cursor + 4 > end) break;

            int messageLength = FastBitConverter.ReadInt(data, cursor);
            if (messageLength <= 0) break;

            cursor += 4; // Пропускаем сам заголовок длины

            // Проверка: тип и нагрузка полностью влезли в буфер
            if (messageLength <= end - cursor)
            {
                byte messageType = data[cursor];

                // The extended tick needs at least 25 bytes (type byte plus three 8-byte values);
                // the rest is the symbol, so length 31 means 6 symbol bytes with bid at cursor+7.
                if (messageType == TickMessage.MessageTypeEx && messageLength >= 25)
                {
                    int symbolnameBytes = messageLength - 25;
                    string symbolname = Encoding.UTF8.GetString(data, cursor + 1, symbolnameBytes);

                    long bidBits = FastBitConverter.ReadLong(data, cursor + 1 + symbolnameBytes);
                    long askBits = FastBitConverter.ReadLong(data, cursor + 9 + symbolnameBytes);
                    long time = FastBitConverter.ReadLong(data, cursor + 17 + symbolnameBytes);

                    double bid = BitConverter.Int64BitsToDouble(bidBits);
                    double ask = BitConverter.Int64BitsToDouble(askBits);

                    var msg = ticksPool.Get();
                    // A bid or ask that is zero, negative or NaN becomes null, since only values
                    // above 0 pass.
                    msg.Initialize(symbolname, 
                        bid > 0 ? bid : null, 
                        ask > 0 ? ask : null, 
                        time);
                        
                    output.Add(msg);
                }
                else if (messageType == TickMessage.MessageType && messageLength >= 17)
                {
                    // The short tick has no time field, so the symbol is length minus 17 and time
                    // is set to 0.
                    int symbolnameBytes = messageLength - 17;
                    string symbolname = Encoding.UTF8.GetString(data, cursor + 1, symbolnameBytes);

                    long bidBits = FastBitConverter.ReadLong(data, cursor + 1 + symbolnameBytes);
                    long askBits = FastBitConverter.ReadLong(data, cursor + 9 + symbolnameBytes);

                    double bid = BitConverter.Int64BitsToDouble(bidBits);
                    double ask = BitConverter.Int64BitsToDouble(askBits);

                    var msg = ticksPool.Get();
                    msg.Initialize(symbolname, 
                        bid > 0 ? bid : null, 
                        ask > 0 ? ask : null, 
                        0);
                        
                    output.Add(msg);
                }
                else if (messageType == LoginMessage.MessageType)
                    JsonDeserialize<LoginMessage>(data, cursor + 1, messageLength - 1, output);
                else if (messageType == LoginResultMessage.MessageType)
                    JsonDeserialize<LoginResultMessage>(data, cursor + 1, messageLength - 1, output);
                else if (messageType == SubscribeMessage.MessageType)
                    JsonDeserialize<SubscribeMessage>(data, cursor + 1, messageLength - 1, output);
                else if (messageType == UnsubscribeMessage.MessageType)
                    JsonDeserialize<UnsubscribeMessage>(data, cursor + 1, messageLength - 1, output);
                else if (messageType == PingMessage.MessageType)
                    JsonDeserialize<PingMessage>(data, cursor + 1, messageLength - 1, output);
                else if (messageType == PongMessage.MessageType)
                    JsonDeserialize<PongMessage>(data, cursor + 1, messageLength - 1, output);
            }
            else break;

            // Unknown type bytes match no branch, but the whole frame is still skipped, so parsing
            // goes on.
            cursor += messageLength;
        }
    }
}
