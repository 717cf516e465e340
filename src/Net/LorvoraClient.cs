using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeVex.Net;

/// <summary>
/// The client's side of the Lorvora protocol. Each request is a Packet whose Data is a JSON array
/// of strings; the reply carries the same op and its result as JSON, or ErrorOp and the server's
/// text when the server refuses.
/// </summary>
public sealed class LorvoraClient
{
    public const ushort LoginOp = 1, ChatListOp = 2, AddContactOp = 3, PollOp = 4, SendOp = 5, ErrorOp = 0xFFFF;

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    // One request at a time: the poll timer, sending and adding a contact interleave their awaits.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LorvoraClient(TcpClient tcp)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    /// <summary>
    /// Connects and signs in. A refusal throws InvalidDataException with the server's text.
    /// </summary>
    public static async Task<LorvoraClient> ConnectAsync(string host, int port, string user, string pass)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port);
            var client = new LorvoraClient(tcp);
            await client.RequestAsync(LoginOp, user, pass);
            return client;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>"cn": the user's contacts; "ot": others who wrote to the user.</summary>
    public async Task<Dictionary<string, List<string>>> GetChatListAsync() =>
        JsonSerializer.Deserialize<Dictionary<string, List<string>>>(await RequestAsync(ChatListOp))!;

    public Task AddContactAsync(string name) => RequestAsync(AddContactOp, name);

    /// <summary>The texts that chat sent the user since the last poll.</summary>
    public async Task<List<string>> PollMessagesAsync(string chat) =>
        JsonSerializer.Deserialize<List<string>>(await RequestAsync(PollOp, chat))!;

    /// <summary>True when the server took the message, false when it refused it.</summary>
    public async Task<bool> SendMessageAsync(string chat, string text)
    {
        try
        {
            await RequestAsync(SendOp, chat, text);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public void Close() => _tcp.Close();

    private async Task<byte[]> RequestAsync(ushort op, params string[] args)
    {
        await _gate.WaitAsync();
        try
        {
            await new Packet { Op = op, Data = JsonSerializer.SerializeToUtf8Bytes(args) }.WriteToAsync(_stream);
            Packet reply = await Packet.ReadFromAsync(_stream);
            if (reply.Op != op) throw new InvalidDataException(Encoding.UTF8.GetString(reply.Data));
            return reply.Data;
        }
        finally
        {
            _gate.Release();
        }
    }
}
