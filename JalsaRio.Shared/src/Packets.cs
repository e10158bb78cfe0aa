/*
 * Frames packets on the TLS stream: one type byte, a four-byte big-endian payload length, then
 * the payload. A length above the caller's limit, or a stream that ends before a whole packet
 * has arrived, is an error. JSON payloads are UTF-8 System.Text.Json text.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace JalsaRio.Shared;

public sealed record Packet(PacketType Type, byte[] Payload);

public static class PacketIO
{
    public const int HeaderSize = 5;

    /// <summary>
    /// Reads one whole packet. An empty Start payload (the legacy 1080p start) is accepted only
    /// when allowEmptyVideo is set.
    /// </summary>
    public static async Task<Packet> ReadAsync(Stream stream, int maxPayload, bool allowEmptyVideo, CancellationToken token)
    {
        var header = new byte[HeaderSize];
        await ReadExactAsync(stream, header, token).ConfigureAwait(false);
        var type = (PacketType)header[0];
        var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
        if (length > (uint)maxPayload)
            throw new InvalidDataException($"数据包长度 {length} 超出上限 {maxPayload}。");
        if (length == 0 && type == PacketType.Start && !allowEmptyVideo)
            throw new InvalidDataException("同屏开始数据包缺少参数。");
        var payload = new byte[length];
        await ReadExactAsync(stream, payload, token).ConfigureAwait(false);
        return new Packet(type, payload);
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer, read, buffer.Length - read, token).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException("连接已被对方关闭。");
            read += n;
        }
    }

    public static T ReadJson<T>(Packet packet) =>
        JsonSerializer.Deserialize<T>(packet.Payload) ?? throw new JsonException("数据包内容为空。");

    public static async Task WriteAsync(Stream stream, PacketType type, byte[]? payload, CancellationToken token)
    {
        payload ??= Array.Empty<byte>();
        var buffer = new byte[HeaderSize + payload.Length];
        buffer[0] = (byte)type;
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(1), (uint)payload.Length);
        payload.CopyTo(buffer, HeaderSize);
        await stream.WriteAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static Task WriteJsonAsync<T>(Stream stream, PacketType type, T value, CancellationToken token) =>
        WriteAsync(stream, type, JsonSerializer.SerializeToUtf8Bytes(value), token);
}

/// <summary>
/// A file chunk payload: a one-byte transfer id length, the ASCII transfer id, an eight-byte
/// big-endian offset, then the data.
/// </summary>
public static class FileChunkCodec
{
    public static byte[] Encode(string transferId, long offset, ReadOnlySpan<byte> chunk)
    {
        var id = System.Text.Encoding.ASCII.GetBytes(transferId);
        var payload = new byte[1 + id.Length + 8 + chunk.Length];
        payload[0] = (byte)id.Length;
        id.CopyTo(payload, 1);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1 + id.Length), offset);
        chunk.CopyTo(payload.AsSpan(9 + id.Length));
        return payload;
    }

    public static bool TryDecode(byte[] payload, out string transferId, out long offset, out ReadOnlyMemory<byte> chunk)
    {
        transferId = string.Empty;
        offset = 0;
        chunk = ReadOnlyMemory<byte>.Empty;
        if (payload.Length < 1) return false;
        int idLength = payload[0];
        if (idLength == 0 || payload.Length < 1 + idLength + 8) return false;
        transferId = System.Text.Encoding.ASCII.GetString(payload, 1, idLength);
        offset = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(1 + idLength));
        if (offset < 0) return false;
        chunk = payload.AsMemory(9 + idLength);
        return true;
    }
}

/// <summary>One whole video frame cut from the transport stream.</summary>
public sealed record TsFrame(byte[] Data, bool IsKeyframe);

public static class DisplayModes
{
    public const string Fullscreen = "fullscreen";
    public const string Window = "window";

    /// <summary>"window" in any casing stays a window; anything else is fullscreen.</summary>
    public static string Normalize(string? mode) =>
        string.Equals(mode?.Trim(), Window, StringComparison.OrdinalIgnoreCase) ? Window : Fullscreen;
}
