/*
 * Finds game servers and asks each one for its status over UDP. ReadServers takes up to 32 lines
 * from the first servers.txt it finds. It skips comments, lines ServerLines.TryDecode rejects, and
 * malformed ports, and falls back to the local server. AskAsync sends one padded question per
 * server at the same time and waits for a JSON reply. A server that can't be resolved, refuses or
 * times out gets a null Status rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Spinlock.Net.Bridge;

namespace Spinlock.Launcher;

/// <summary>What a server answers to the status question.</summary>
public sealed class ServerStatus
{
    public string Name { get; set; }
    public string Map { get; set; }
    public string Mode { get; set; }
    public int Players { get; set; }
    public int Capacity { get; set; }
    public string Phase { get; set; }
    public float TimeLeft { get; set; }
    public string Protocol { get; set; }
    public string Message { get; set; }
    public string Version { get; set; }
}

/// <summary>A server's status answer, with where it came from; Status is null when it didn't answer.</summary>
public sealed record ServerAnswer(string Address, int Port, ServerStatus Status);

public static class ServerQuery
{
    public const int DefaultPort = 7979;
    const int QuestionSize = 512;
    const int MaximumServerLines = 32;

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The servers listed in servers.txt (game folder first, then the launcher's own folder),
    /// as "address[:port[:statusPort]]"; the status port defaults to the port plus one. With no
    /// usable line, the local server on the default ports.</summary>
    public static List<(string Address, int Port, int StatusPort)> ReadServers(string gameFolder)
    {
        var found = new List<(string, int, int)>();
        // Only the first existing file is used. The game folder's copy hides the launcher folder's
        // copy entirely.
        var file = new[] { gameFolder, AppContext.BaseDirectory }
            .Where(d => d is not null).Select(d => Path.Combine(d, "servers.txt")).FirstOrDefault(File.Exists);
        if (file is not null)
            foreach (var raw in File.ReadLines(file).Take(MaximumServerLines))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (!ServerLines.TryDecode(line, out var text) || string.IsNullOrWhiteSpace(text)) continue;
                var parts = text.Split(':');
                var control = DefaultPort;
                var statusPort = 0;   // 0: not given for this line
                // With "host:8000" the control port is 8000 and the status port 8001. "host::9" is
                // skipped because the empty part fails int parsing. A bare "host" keeps
                // DefaultPort.
                if (!(parts.Length <= 3 && parts[0].Length > 0
                      && (parts.Length < 2 || int.TryParse(parts[1], out control) && control is > 0 and <= 65535)
                      && (parts.Length < 3 || int.TryParse(parts[2], out statusPort) && statusPort is > 0 and <= 65535)))
                    continue;
                found.Add((parts[0], control, statusPort > 0 ? statusPort : control + 1));
            }
        if (found.Count == 0) found.Add(("127.0.0.1", DefaultPort, DefaultPort + 1));
        return found;
    }

    /// <summary>Asks several servers at once; every server answers or times out on its own.</summary>
    public static async Task<List<ServerAnswer>> AskAsync(
        IReadOnlyList<(string Address, int Port, int StatusPort)> servers, TimeSpan wait) =>
        (await Task.WhenAll(servers.Select(s => AskOneAsync(s.Address, s.Port, s.StatusPort, wait)))).ToList();

    static async Task<ServerAnswer> AskOneAsync(string address, int port, int statusPort, TimeSpan wait)
    {
        try
        {
            var addresses = IPAddress.TryParse(address, out var literal)
                ? [literal] : await Dns.GetHostAddressesAsync(address);
            // An IPv4 address is preferred, then whatever came first. An empty DNS result gives a
            // null-status answer instead of a send.
            var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                         ?? addresses.FirstOrDefault();
            if (target is null) return new ServerAnswer(address, port, null);
            using var udp = new UdpClient(target.AddressFamily);
            // The question is the ASCII text followed by zero bytes up to 512, so every question
            // has the same length.
            var question = new byte[QuestionSize];
            Encoding.ASCII.GetBytes("SPINLOCK STATUS?").CopyTo(question, 0);
            await udp.SendAsync(question, question.Length, new IPEndPoint(target, statusPort));
            // The timeout cancels the receive and raises OperationCanceledException, which the
            // filter below maps to a null status.
            using var cts = new CancellationTokenSource(wait);
            var reply = await udp.ReceiveAsync(cts.Token);
            var status = JsonSerializer.Deserialize<ServerStatus>(Encoding.UTF8.GetString(reply.Buffer), Json);
            return new ServerAnswer(address, port, status);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or JsonException)
        {
            return new ServerAnswer(address, port, null);
        }
    }
}
