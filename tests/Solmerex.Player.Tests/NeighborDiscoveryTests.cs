/*
 * Runs NeighborDiscovery over loopback with real UDP datagrams. Its own id and a different prefix
 * are ignored, while another id under the same prefix is listed as a peer with its sender address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player.Tests;

public class NeighborDiscoveryTests
{
    [Fact]
    public async Task AnotherIdOnTheMeshShowsAsAPeerButItsOwnIdAndForeignPrefixesDoNot()
    {
        int port;
        // Binds a throwaway socket to learn a free UDP port, released when the using ends.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // Loopback in place of a multicast group; the snapshot then reports multicastAvailable
        // false.
        var mesh = new NeighborDiscovery("self-id", "SOLMEREX1 ") { Group = IPAddress.Loopback, Port = port };
        mesh.Start();
        try
        {
            using var sender = new UdpClient(AddressFamily.InterNetwork);
            foreach (var text in new[] { "SOLMEREX1 self-id", "SGNP1 foreign-id", "SOLMEREX1 peer-id" })
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                await sender.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
            JsonArray peers = new();
            // Datagrams arrive asynchronously, so the snapshot is polled every 20 ms, up to 100
            // times.
            for (int i = 0; i < 100 && peers.Count == 0; i++)
            {
                await Task.Delay(20);
                peers = mesh.Snapshot()["peers"]!.AsArray();
            }
            var peer = Assert.Single(peers)!;
            Assert.Equal("peer-id", (string)peer["id"]!);
            Assert.Equal("127.0.0.1", (string)peer["address"]!);
            Assert.False((bool)mesh.Snapshot()["multicastAvailable"]!);
        }
        finally { mesh.Stop(); }
    }
}
