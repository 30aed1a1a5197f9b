// ETW stand-in: stands in for a real-time ETW session (Windows event tracing) on a machine without
// ETW. It yields the raw events the Windows kernel logger would give for this machine's own
// activity: FileIO events for files under a watched folder (setting ETW_WATCHED_FOLDER, default
// ~/ETW-Watched), Process Start/Stop events and TcpIp Connect/Accept/Disconnect events, each
// charged to the process that caused it. The kernel groups come from the session's kernel
// provider or, while the session runs, from enabling the kernel logger's provider, whose keywords
// name the groups (none or all: every group); disabling it stops them. User-mode providers and the
// other kernel groups are accepted and yield nothing. Compiled into ETDucky.Core, which opens it on
// non-Windows systems.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace ETDucky.Core.Capture;

internal sealed class LocalActivitySession : EtwSession
{
    /// <summary>Only the kernel logger is "registered" here: no user-mode provider exists on this machine.</summary>
    public static IEnumerable<Guid> PublishedProviders => new[] { RawEtwEvent.KernelProviderGuid };

    public static string WatchedFolder =>
        Environment.GetEnvironmentVariable("ETW_WATCHED_FOLDER") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ETW-Watched");

    private readonly ConcurrentDictionary<int, string> _processNames = new();
    private CancellationTokenSource _stop = new();
    private KernelProviderConfig _kernel = new();
    private Action<RawEtwEvent>? _onEvent;
    private ProcessActivityWatcher? _processes;
    private FileActivityWatcher? _files;
    private TcpActivityWatcher? _tcp;
    private Thread? _thread;

    public override void EnableKernelProvider(KernelProviderConfig kernel) => _kernel = kernel;

    /// <summary>The kernel logger's provider sets the groups its keywords name; while the session runs, they take effect at once.</summary>
    public override void EnableProvider(ProviderSpec provider)
    {
        if (provider.Guid != RawEtwEvent.KernelProviderGuid) return;
        var keywords = (KernelTraceEventParser.Keywords)provider.KeywordsAny;
        bool Names(KernelTraceEventParser.Keywords group) => provider.KeywordsAny == 0 || (keywords & group) != 0;
        Restart(new KernelProviderConfig
        {
            FileSystem = Names(KernelTraceEventParser.Keywords.FileIOInit | KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.DiskFileIO),
            Process = Names(KernelTraceEventParser.Keywords.Process),
            Network = Names(KernelTraceEventParser.Keywords.NetworkTCPIP),
        });
    }

    public override void DisableProvider(Guid providerGuid)
    {
        if (providerGuid == RawEtwEvent.KernelProviderGuid) Restart(new KernelProviderConfig());
    }

    private void Restart(KernelProviderConfig kernel)
    {
        _kernel = kernel;
        if (_onEvent == null) return; // not started yet: Start watches these groups
        StopWatchers();
        Start(_onEvent);
    }

    public override void Start(Action<RawEtwEvent> onEvent)
    {
        _onEvent = onEvent;
        if (!_kernel.FileSystem && !_kernel.Process && !_kernel.Network) return;
        // Process starts also name the processes that file and TCP events are charged to.
        _processes = new ProcessActivityWatcher(this, _kernel.Process ? onEvent : _ => { });
        if (_kernel.FileSystem) _files = new FileActivityWatcher(this, WatchedFolder, onEvent);
        if (_kernel.Network) _tcp = new TcpActivityWatcher(this, onEvent, _stop.Token);
        var (processes, files, stop) = (_processes, _files, _stop.Token);
        _thread = Run("process and file activity", () => Loop(processes, files, stop));
    }

    /// <summary>
    /// Execs and process events are read before file events, so a program that starts and at once
    /// touches a file is known by name when its file event is read.
    /// </summary>
    private static void Loop(ProcessActivityWatcher processes, FileActivityWatcher? files, CancellationToken stop)
    {
        var fds = new[] { processes.ExecFd, processes.Fd, files?.Fd ?? -1 }.Select(fd => new Libc.PollFd { Fd = fd, Events = 1 }).ToArray();
        while (!stop.IsCancellationRequested)
        {
            if (Libc.poll(fds, (ulong)fds.Length, 250) <= 0) continue;
            if ((fds[0].Revents & 1) != 0) processes.ReadExecs();
            if ((fds[1].Revents & 1) != 0) processes.ReadAll();
            if ((fds[2].Revents & 1) != 0) files!.ReadAll();
        }
    }

    public override void Dispose() => StopWatchers();

    private void StopWatchers()
    {
        _stop.Cancel();
        _thread?.Join(TimeSpan.FromSeconds(2));
        _tcp?.Dispose();
        _files?.Dispose();
        _processes?.Dispose();
        (_thread, _tcp, _files, _processes, _stop) = (null, null, null, null, new CancellationTokenSource());
    }

    /// <summary>The process's name as the kernel logger reports it (here its comm), remembered past its exit.</summary>
    public string? ProcessName(int pid)
    {
        if (pid < 0) return null;
        if (_processNames.TryGetValue(pid, out var name)) return name;
        try
        {
            name = File.ReadAllText($"/proc/{pid}/comm").TrimEnd('\n');
            return _processNames[pid] = name;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void RememberProcess(int pid, string name) => _processNames[pid] = name;

    public RawEtwEvent KernelEvent(string task, string opcode, int pid, Dictionary<string, object?> payload, string? name = null) =>
        new(RawEtwEvent.KernelProviderGuid, RawEtwEvent.KernelProviderName, RawEtwEvent.ClassicEventId, task, opcode,
            DateTime.Now, pid, name ?? ProcessName(pid), payload);

    /// <summary>Runs a loop on its own background thread; an error ends it and is logged.</summary>
    public static Thread Run(string name, Action loop)
    {
        var thread = new Thread(() =>
        {
            try { loop(); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "ETW stand-in: {Watcher} stopped", name); }
        }) { IsBackground = true, Name = "ETW stand-in " + name };
        thread.Start();
        return thread;
    }
}

/// <summary>The few libc calls the stand-in's watchers make.</summary>
internal static class Libc
{
    public const uint FanNonBlock = 0x2, FanMarkAdd = 0x1;
    public const int AtFdCwd = -100;

    [StructLayout(LayoutKind.Sequential)]
    public struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] public static extern int fanotify_init(uint flags, uint eventFlags);
    [DllImport("libc", SetLastError = true)] public static extern int fanotify_mark(int fd, uint flags, ulong mask, int dirFd, string path);
    [DllImport("libc", SetLastError = true)] public static extern int name_to_handle_at(int dirFd, string path, byte[] handle, out int mountId, int flags);
    [DllImport("libc", SetLastError = true)] public static extern int socket(int domain, int type, int protocol);
    [DllImport("libc", SetLastError = true)] public static extern int bind(int fd, byte[] address, int length);
    [DllImport("libc", SetLastError = true)] public static extern nint send(int fd, byte[] buffer, nint length, int flags);
    [DllImport("libc", SetLastError = true)] public static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] public static extern int poll([In, Out] PollFd[] fds, ulong count, int timeoutMs);
    [DllImport("libc")] public static extern int close(int fd);

    /// <summary>
    /// Reads the fanotify events queued on <paramref name="fd"/> until none is left and hands each
    /// to <paramref name="onEvent"/> with its offset in <paramref name="buffer"/> and its event_len.
    /// </summary>
    public static void ReadFanotify(int fd, byte[] buffer, Action<byte[], int, int> onEvent)
    {
        int length;
        while ((length = (int)read(fd, buffer, buffer.Length)) > 0)
        {
            for (var offset = 0; offset + 24 <= length;)
            {
                var eventLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
                if (eventLength <= 0) break;
                onEvent(buffer, offset, eventLength);
                offset += eventLength;
            }
        }
    }

    public static Exception Error(string call) =>
        new IOException($"{call} failed: {Marshal.GetLastPInvokeErrorMessage()} (errno {Marshal.GetLastPInvokeError()})");
}
