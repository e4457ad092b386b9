using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// The LAN mesh behind the page's getNeighbors: each player announces prefix + its id to a UDP
/// multicast group every 30 s and records the other ids it hears. A venue that blocks multicast
/// reports multicastAvailable false, and the player keeps listening.
/// </summary>
internal sealed class NeighborDiscovery
{
    internal static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(30);

    /// <summary>A peer not heard for this long has left the snapshot.</summary>
    internal static readonly TimeSpan PeerTtl = TimeSpan.FromMinutes(3);

    private readonly string _selfId;
    private readonly string _prefix;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Address, DateTimeOffset LastSeen)> _peers = new();
    private UdpClient? _client;
    private Timer? _announce;
    private CancellationTokenSource? _cts;
    private bool _multicastAvailable;

    internal NeighborDiscovery(string selfId, string prefix)
    {
        _selfId = selfId;
        _prefix = prefix;
    }

    /// <summary>The group announcements go to; a unicast address (tests: 127.0.0.1) joins no group.</summary>
    internal IPAddress Group { get; init; } = IPAddress.Parse("239.255.73.77");

    internal int Port { get; init; } = 47731;

    internal void Start()
    {
        lock (_gate)
        {
            if (_client != null) return;
            bool multicast = IsMulticast(Group);
            var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(multicast ? IPAddress.Any : Group, Port));
            try
            {
                if (multicast) client.JoinMulticastGroup(Group);
                _multicastAvailable = multicast;
            }
            catch { _multicastAvailable = false; }
            _client = client;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _ = Task.Run(() => ReceiveLoopAsync(client, ct));
            _announce = new Timer(_ => Announce(client), null, TimeSpan.Zero, AnnounceInterval);
        }
    }

    internal void Stop()
    {
        lock (_gate)
        {
            try { _announce?.Dispose(); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _client?.Close(); } catch { }
            _announce = null;
            _cts = null;
            _client = null;
        }
    }

    /// <summary>The getNeighbors payload: {peers: [{id, address, lastSeenMs}], multicastAvailable}.</summary>
    internal JsonObject Snapshot()
    {
        var peers = new JsonArray();
        lock (_gate)
        {
            var cutoff = DateTimeOffset.UtcNow - PeerTtl;
            foreach (var (id, peer) in _peers.Where(p => p.Value.LastSeen >= cutoff).OrderBy(p => p.Key, StringComparer.Ordinal))
                peers.Add(new JsonObject { ["id"] = id, ["address"] = peer.Address, ["lastSeenMs"] = peer.LastSeen.ToUnixTimeMilliseconds() });
            return new JsonObject { ["peers"] = peers, ["multicastAvailable"] = _multicastAvailable };
        }
    }

    private void Announce(UdpClient client)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(_prefix + _selfId);
            client.Send(bytes, bytes.Length, new IPEndPoint(Group, Port));
        }
        catch
        {
        }
    }

    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await client.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch { continue; }
            var text = Encoding.UTF8.GetString(datagram.Buffer);
            if (!text.StartsWith(_prefix, StringComparison.Ordinal)) continue;
            var id = text[_prefix.Length..].Trim();
            if (id.Length == 0 || id == _selfId) continue;
            lock (_gate) _peers[id] = (datagram.RemoteEndPoint.Address.ToString(), DateTimeOffset.UtcNow);
        }
    }

    private static bool IsMulticast(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork && (address.GetAddressBytes()[0] & 0xF0) == 0xE0;
}
