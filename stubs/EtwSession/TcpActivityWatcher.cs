// ETW stand-in: stands in for the Windows kernel logger's TcpIp events. Reads the Linux kernel's
// TCP tables (/proc/net/tcp, /proc/net/tcp6) four times a second and yields TcpIp/Connect (or
// Accept, on a listening port) for each connection established since the last look, and
// TcpIp/Disconnect for each one gone, charged to the process that owns the socket.
using System.Net;

namespace ETDucky.Core.Capture;

internal sealed class TcpActivityWatcher : IDisposable
{
    private const string Established = "01", Listen = "0A";

    private readonly LocalActivitySession _session;
    private readonly Action<RawEtwEvent> _onEvent;
    private readonly CancellationToken _stop;
    private readonly Thread _thread;
    private Dictionary<string, Connection> _connections;

    private sealed record Connection(IPEndPoint Local, IPEndPoint Remote, bool Accepted, int Pid);

    public TcpActivityWatcher(LocalActivitySession session, Action<RawEtwEvent> onEvent, CancellationToken stop)
    {
        _session = session;
        _onEvent = onEvent;
        _stop = stop;
        // What is open already was established before the session: it is not reported.
        _connections = ReadTables().Established.ToDictionary(c => c.Inode, c => new Connection(c.Local, c.Remote, false, -1));
        _thread = LocalActivitySession.Run("TCP activity", Loop);
    }

    private void Loop()
    {
        while (!_stop.WaitHandle.WaitOne(250))
        {
            var (established, listening) = ReadTables();
            var current = new Dictionary<string, Connection>();
            Dictionary<string, int>? owners = null;
            foreach (var (inode, local, remote) in established)
            {
                if (_connections.Remove(inode, out var known)) { current[inode] = known; continue; }
                owners ??= SocketOwners();
                var connection = new Connection(local, remote, listening.Contains(local.Port), owners.GetValueOrDefault(inode, -1));
                current[inode] = connection;
                Emit(connection.Accepted ? "Accept" : "Connect", connection);
            }
            foreach (var gone in _connections.Values) Emit("Disconnect", gone);
            _connections = current;
        }
    }

    private void Emit(string opcode, Connection c) =>
        _onEvent(_session.KernelEvent("TcpIp", opcode, c.Pid, new Dictionary<string, object?>
        {
            ["PID"] = c.Pid,
            ["size"] = 0,
            ["daddr"] = c.Remote.Address,
            ["saddr"] = c.Local.Address,
            ["dport"] = c.Remote.Port,
            ["sport"] = c.Local.Port,
        }));

    /// <summary>
    /// The established connections by socket inode, and the listening ports. A table line reads
    /// "sl local_address rem_address st ... inode", addresses as hex words in host byte order.
    /// </summary>
    private static (List<(string Inode, IPEndPoint Local, IPEndPoint Remote)> Established, HashSet<int> Listening) ReadTables()
    {
        var established = new List<(string, IPEndPoint, IPEndPoint)>();
        var listening = new HashSet<int>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 10) continue;
                if (fields[3] == Listen) listening.Add(EndPoint(fields[1]).Port);
                else if (fields[3] == Established && fields[9] != "0") established.Add((fields[9], EndPoint(fields[1]), EndPoint(fields[2])));
            }
        }
        return (established, listening);
    }

    private static IPEndPoint EndPoint(string hex)
    {
        var (address, port) = (hex[..hex.IndexOf(':')], Convert.ToInt32(hex[(hex.IndexOf(':') + 1)..], 16));
        var bytes = new byte[address.Length / 2];
        for (var word = 0; word < address.Length / 8; word++)
            BitConverter.GetBytes(Convert.ToUInt32(address.Substring(word * 8, 8), 16)).CopyTo(bytes, word * 4);
        var ip = new IPAddress(bytes);
        return new IPEndPoint(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip, port);
    }

    /// <summary>Socket inode → owning process, from the processes' open file descriptors.</summary>
    private static Dictionary<string, int> SocketOwners()
    {
        var owners = new Dictionary<string, int>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                foreach (var fd in Directory.EnumerateFileSystemEntries(dir + "/fd"))
                    if (new FileInfo(fd).LinkTarget is { } target && target.StartsWith("socket:["))
                        owners.TryAdd(target[8..^1], pid);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // ended meanwhile, or not ours to read
            }
        }
        return owners;
    }

    public void Dispose() => _thread.Join(TimeSpan.FromSeconds(2));
}
