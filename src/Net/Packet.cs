using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading.Tasks;

namespace WeldeVex.Net;

/// <summary>
/// Represents a packet containing data and an opcode.
/// </summary>
public struct Packet
{
    public ushort Op;
    /// <summary>
    /// Struct copies share this array; a default Packet holds null here.
    /// </summary>
    public byte[] Data;

    /// <summary>
    /// Writes the frame: op (2 bytes), data length (4 bytes), both little-endian, then the data.
    /// </summary>
    public readonly async Task WriteToAsync(Stream stream)
    {
        var head = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(head, Op);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(2), Data?.Length ?? 0);
        await stream.WriteAsync(head);
        if (Data != null) await stream.WriteAsync(Data);
        await stream.FlushAsync();
    }

    /// <summary>
    /// Reads one frame; a stream that ends first throws IOException.
    /// </summary>
    public static async Task<Packet> ReadFromAsync(Stream stream)
    {
        byte[] head = await ReadExactAsync(stream, 6);
        return new Packet
        {
            Op = BinaryPrimitives.ReadUInt16LittleEndian(head),
            Data = await ReadExactAsync(stream, BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(2))),
        };
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) throw new IOException("сервер разорвал соединение.");
            read += n;
        }
        return buffer;
    }
}
