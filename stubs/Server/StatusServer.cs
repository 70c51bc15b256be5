/*
 * Stand-in for the game server, which can't be had here: it answers only the launcher's status
 * question ("SPINLOCK STATUS?" at the start of a UDP datagram) on 127.0.0.1, with a status JSON
 * built from its own arguments:
 *   Server [--port 7980] [--name N] [--map M] [--mode M] [--players N] [--capacity N]
 *          [--phase P] [--time-left SECONDS] [--message TEXT] [--version V]
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Spinlock.Stubs;

public static class StatusServer
{
    public static async Task Main(string[] args)
    {
        var given = new Dictionary<string, string>();
        for (var index = 0; index + 1 < args.Length; index += 2)
            given[args[index].TrimStart('-')] = args[index + 1];
        string Arg(string name, string fallback) => given.GetValueOrDefault(name, fallback);

        var answer = JsonSerializer.SerializeToUtf8Bytes(new
        {
            name = Arg("name", "Stand-in server"),
            map = Arg("map", ""),
            mode = Arg("mode", ""),
            players = int.Parse(Arg("players", "0")),
            capacity = int.Parse(Arg("capacity", "16")),
            phase = Arg("phase", ""),
            timeLeft = float.Parse(Arg("time-left", "0")),
            message = Arg("message", ""),
            version = Arg("version", ""),
        });
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(Arg("port", "7980"))));
        var question = Encoding.ASCII.GetBytes("SPINLOCK STATUS?");
        while (true)
        {
            var received = await udp.ReceiveAsync();
            if (received.Buffer.AsSpan().StartsWith(question))
                await udp.SendAsync(answer, received.RemoteEndPoint);
        }
    }
}
