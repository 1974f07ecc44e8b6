// A stand-in for the SincomD controller, a device that is not here: it answers the protocol that
// MainWindowViewModel speaks at ws://127.0.0.1:PORT/DBG18 (port from the first argument, 8080 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var server = new WebSocketServer(IPAddress.Loopback, port);
server.AddWebSocketService<Dbg18>("/DBG18");
server.Start();
Console.WriteLine($"SincomD stand-in: ws://127.0.0.1:{port}/DBG18");

// Контроллер шлет ping, чтобы программа не закрыла соединение по таймауту (240 с)
while (true)
{
    Thread.Sleep(TimeSpan.FromSeconds(60));
    foreach (var session in server.WebSocketServices["/DBG18"].Sessions.Sessions)
    {
        session.Context.WebSocket.Ping();
    }
}

internal class Dbg18 : WebSocketBehavior
{
    private static string _config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json"));
    private static readonly SortedDictionary<int, byte[]> Chunks = new SortedDictionary<int, byte[]>();
    private static byte[] _unpacked;

    protected override void OnMessage(MessageEventArgs e)
    {
        if (e.IsBinary)
        {
            // 'W' '1' INT32 CHUNK
            var index = BitConverter.ToInt32(e.RawData, 2);
            Console.WriteLine($"W chunk {index}");
            Chunks[index] = e.RawData.Skip(6).ToArray();
            Send("W");
            return;
        }

        Console.WriteLine(e.Data);
        switch (e.Data)
        {
            case "v":
                Send("v{\"ZNum\": \"000001\", \"Type\": \"SincomD:stand-in\", \"VersProg\": \"1.0\"}");
                break;
            case "G":
                Send(_config);
                break;
            case "U":
                try
                {
                    using var gzip = new GZipStream(new MemoryStream(Chunks.Values.SelectMany(c => c).ToArray()),
                        CompressionMode.Decompress);
                    using var unpacked = new MemoryStream();
                    gzip.CopyTo(unpacked);
                    _unpacked = unpacked.ToArray();
                    Send("UOK");
                }
                catch (InvalidDataException ex)
                {
                    Send("U" + ex.Message);
                }

                Chunks.Clear();
                break;
            case "PC":
                _config = Encoding.UTF8.GetString(_unpacked);
                Send("P");
                break;
            case "PP":
            case "PB":
                Console.WriteLine($"{e.Data}: {_unpacked.Length} bytes");
                Send("P");
                break;
        }
    }
}
