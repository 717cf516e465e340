// Stand-in for the Lorvora chat server: a small working replacement that listens on 127.0.0.1 and
// keeps everything in memory. It is not the real server; it does the work the client asks for.
// Usage: dotnet run --project stubs/LorvoraServer -- PORT NAME:PASSWORD [NAME:PASSWORD ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WeldeVex.Net;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: LorvoraServer PORT NAME:PASSWORD [NAME:PASSWORD ...]");
    return 2;
}
var server = new LorvoraServer(int.Parse(args[0]), args.Skip(1));
server.Start();
Console.WriteLine($"LorvoraServer listening on 127.0.0.1:{args[0]}");
await Task.Delay(-1);
return 0;

public sealed class LorvoraServer
{
    private const ushort LoginOp = 1, ChatListOp = 2, AddContactOp = 3, PollOp = 4, SendOp = 5, ErrorOp = 0xFFFF;

    private readonly TcpListener _listener;
    private readonly Dictionary<string, string> _passwords = new();
    private readonly Dictionary<string, HashSet<string>> _contacts = new();
    // Who wrote to each user, and the texts waiting for each (recipient, sender) pair.
    private readonly Dictionary<string, HashSet<string>> _writers = new();
    private readonly Dictionary<(string To, string From), List<string>> _queues = new();
    private readonly List<TcpClient> _connections = new();

    /// <param name="accounts">"name:password" each.</param>
    public LorvoraServer(int port, IEnumerable<string> accounts)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        foreach (string[] pair in accounts.Select(a => a.Split(':', 2)))
        {
            _passwords[pair[0]] = pair[1];
            _contacts[pair[0]] = new HashSet<string>();
            _writers[pair[0]] = new HashSet<string>();
        }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>Stops listening and drops every connection.</summary>
    public void Stop()
    {
        _listener.Stop();
        lock (this) _connections.ForEach(c => c.Close());
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                TcpClient tcp = await _listener.AcceptTcpClientAsync();
                lock (this) _connections.Add(tcp);
                _ = ServeAsync(tcp);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        string? user = null;
        try
        {
            var stream = tcp.GetStream();
            while (true)
            {
                Packet request = await Packet.ReadFromAsync(stream);
                string[] args = JsonSerializer.Deserialize<string[]>(request.Data) ?? Array.Empty<string>();
                object? result;
                string? error;
                lock (this) (result, error) = Handle(request.Op, args, ref user);
                var reply = error != null
                    ? new Packet { Op = ErrorOp, Data = Encoding.UTF8.GetBytes(error) }
                    : new Packet { Op = request.Op, Data = JsonSerializer.SerializeToUtf8Bytes(result) };
                await reply.WriteToAsync(stream);
            }
        }
        catch (Exception) { }
        finally
        {
            tcp.Close();
        }
    }

    private (object? Result, string? Error) Handle(ushort op, string[] args, ref string? user)
    {
        if (op == LoginOp)
        {
            if (!_passwords.TryGetValue(args[0], out string? pass)) return (null, "Пользователь не найден.");
            if (pass != args[1]) return (null, "Неверный пароль.");
            user = args[0];
            return (null, null);
        }
        if (user == null) return (null, "Сначала войдите.");
        switch (op)
        {
            case ChatListOp:
                return (new Dictionary<string, List<string>>
                {
                    ["cn"] = _contacts[user].ToList(),
                    ["ot"] = _writers[user].Except(_contacts[user]).ToList(),
                }, null);
            case AddContactOp:
                if (!_passwords.ContainsKey(args[0])) return (null, "Пользователь не найден.");
                _contacts[user].Add(args[0]);
                return (null, null);
            case PollOp:
                // Queued texts are handed out once.
                _queues.Remove((user, args[0]), out var texts);
                return (texts ?? new List<string>(), null);
            case SendOp:
                if (!_passwords.ContainsKey(args[0])) return (null, "Пользователь не найден.");
                _writers[args[0]].Add(user);
                if (!_queues.TryGetValue((args[0], user), out var queue)) _queues[(args[0], user)] = queue = new List<string>();
                queue.Add(args[1]);
                return (null, null);
            default:
                return (null, "Неизвестный запрос.");
        }
    }
}
