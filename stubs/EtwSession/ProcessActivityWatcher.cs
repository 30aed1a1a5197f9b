// ETW stand-in: stands in for the Windows kernel logger's Process events. Listens to the Linux
// kernel's process events (the netlink process connector; needs root) and yields Process/Start for
// each program started (exec) and Process/Stop with its exit status for each process that ends.
// The program file each exec opens (fanotify on the root file system) names a process that ends
// before its /proc entry can be read.
using System.Buffers.Binary;

namespace ETDucky.Core.Capture;

internal sealed class ProcessActivityWatcher : IDisposable
{
    private const int AfNetlink = 16, SockDgram = 2, SockNonBlock = 0x800, NetlinkConnector = 11;
    private const uint CnIdxProc = 1, ProcCnMcastListen = 1;
    private const uint ProcEventExec = 0x2, ProcEventExit = 0x80000000;
    private const uint FanCloexec = 0x1, FanMarkFilesystem = 0x100;
    private const ulong FanOpenExec = 0x1000;

    private readonly LocalActivitySession _session;
    private readonly Action<RawEtwEvent> _onEvent;
    private readonly byte[] _buffer = new byte[4096];
    /// <summary>The first file each process opened for exec since its last exec: the program, then its loader.</summary>
    private readonly Dictionary<int, string> _programs = new();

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
        ExecFd = Libc.fanotify_init(FanCloexec | Libc.FanNonBlock, 0);
        if (ExecFd < 0 || Libc.fanotify_mark(ExecFd, Libc.FanMarkAdd | FanMarkFilesystem, FanOpenExec, Libc.AtFdCwd, "/") < 0)
        {
            var error = Libc.Error("fanotify(FAN_OPEN_EXEC)");
            Dispose();
            throw error;
        }
    }

    public int Fd { get; }
    public int ExecFd { get; } = -1;

    /// <summary>Reads the files opened for exec (each event holds an open descriptor of the file).</summary>
    public void ReadExecs() => Libc.ReadFanotify(ExecFd, _buffer, (buffer, offset, _) =>
    {
        var fd = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 16));
        var pid = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 20));
        if (fd >= 0)
        {
            if (new FileInfo($"/proc/self/fd/{fd}").LinkTarget is { } program) _programs.TryAdd(pid, program);
            Libc.close(fd);
        }
    });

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
        _programs.Remove(pid, out var program);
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
            // Ended before it could be read: named after its program file.
            name = program == null ? null : Path.GetFileName(program);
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
        _programs.Remove(pid);
        var exitStatus = (waitStatus & 0x7f) == 0 ? (waitStatus >> 8) & 0xff : 128 + (waitStatus & 0x7f);
        var name = _session.ProcessName(pid);
        _onEvent(_session.KernelEvent("Process", "Stop", pid, new Dictionary<string, object?>
        {
            ["ProcessID"] = pid,
            ["ImageFileName"] = name,
            ["ExitStatus"] = exitStatus,
        }, name));
    }

    public void Dispose()
    {
        Libc.close(Fd);
        if (ExecFd >= 0) Libc.close(ExecFd);
    }
}
