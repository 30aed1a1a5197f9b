// ETW stand-in: stands in for the Windows kernel logger's Process events. Listens to the Linux
// kernel's process events (the netlink process connector; needs root) and yields Process/Start for
// each program started (exec) and Process/Stop with its exit status for each process that ends.
using System.Buffers.Binary;

namespace ETDucky.Core.Capture;

internal sealed class ProcessActivityWatcher : IDisposable
{
    private const int AfNetlink = 16, SockDgram = 2, SockNonBlock = 0x800, NetlinkConnector = 11;
    private const uint CnIdxProc = 1, ProcCnMcastListen = 1;
    private const uint ProcEventExec = 0x2, ProcEventExit = 0x80000000;

    private readonly LocalActivitySession _session;
    private readonly Action<RawEtwEvent> _onEvent;
    private readonly byte[] _buffer = new byte[4096];

    public ProcessActivityWatcher(LocalActivitySession session, Action<RawEtwEvent> onEvent)
    {
        _session = session;
        _onEvent = onEvent;
        Fd = Libc.socket(AfNetlink, SockDgram | SockNonBlock, NetlinkConnector);
        if (Fd < 0) throw Libc.Error("socket(NETLINK_CONNECTOR)");
        // sockaddr_nl: family, pad, pid (0: the kernel picks one), groups.
        var address = new byte[12];
        BinaryPrimitives.WriteUInt16LittleEndian(address, AfNetlink);
        BinaryPrimitives.WriteUInt32LittleEndian(address.AsSpan(8), CnIdxProc);
        if (Libc.bind(Fd, address, address.Length) < 0) { Libc.close(Fd); throw Libc.Error("bind(CN_IDX_PROC)"); }
        // nlmsghdr (len, type NLMSG_DONE, flags, seq, pid) + cn_msg (idx, val, seq, ack, len, flags) + op.
        var subscribe = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(subscribe, 40);
        BinaryPrimitives.WriteUInt16LittleEndian(subscribe.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(subscribe.AsSpan(16), CnIdxProc);
        BinaryPrimitives.WriteUInt32LittleEndian(subscribe.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(subscribe.AsSpan(32), 4);
        BinaryPrimitives.WriteUInt32LittleEndian(subscribe.AsSpan(36), ProcCnMcastListen);
        if (Libc.send(Fd, subscribe, subscribe.Length, 0) < 0) { Libc.close(Fd); throw Libc.Error("send(PROC_CN_MCAST_LISTEN)"); }
    }

    public int Fd { get; }

    /// <summary>Reads and dispatches the queued messages, one event each.</summary>
    public void ReadAll()
    {
        nint length;
        while ((length = Libc.read(Fd, _buffer, _buffer.Length)) > 0)
        {
            if (length < 64) continue;
            // proc_event after nlmsghdr (16) and cn_msg (20): what, cpu, timestamp, then the event.
            var what = BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(36));
            var pid = BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(52));
            var tgid = BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(56));
            if (pid != tgid) continue; // a thread, not a process
            if (what == ProcEventExec) Started(pid);
            else if (what == ProcEventExit) Stopped(pid, BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(60)));
        }
    }

    private void Started(int pid)
    {
        string? name = null, commandLine = null;
        var parent = 0;
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            commandLine = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').Trim();
            // "pid (comm) state ppid ...": comm may hold spaces and parentheses.
            var close = stat.LastIndexOf(')');
            name = stat[(stat.IndexOf('(') + 1)..close];
            parent = int.Parse(stat[(close + 2)..].Split(' ')[1]);
        }
        catch (IOException)
        {
            // Ended before it could be read: the start is still reported, without a name.
        }
        if (name != null) _session.RememberProcess(pid, name);
        _onEvent(_session.KernelEvent("Process", "Start", pid, new Dictionary<string, object?>
        {
            ["ProcessID"] = pid,
            ["ParentID"] = parent,
            ["ImageFileName"] = name,
            ["CommandLine"] = commandLine,
        }));
    }

    /// <summary><paramref name="waitStatus"/> is the wait(2) status: an exit code, or 128 + the signal that ended it.</summary>
    private void Stopped(int pid, int waitStatus)
    {
        var exitStatus = (waitStatus & 0x7f) == 0 ? (waitStatus >> 8) & 0xff : 128 + (waitStatus & 0x7f);
        _onEvent(_session.KernelEvent("Process", "Stop", pid, new Dictionary<string, object?>
        {
            ["ProcessID"] = pid,
            ["ImageFileName"] = _session.ProcessName(pid),
            ["ExitStatus"] = exitStatus,
        }));
    }

    public void Dispose() => Libc.close(Fd);
}
