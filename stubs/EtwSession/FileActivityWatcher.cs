// ETW stand-in: stands in for the Windows kernel logger's FileIO events. Watches the watched folder
// and its subfolders through Linux fanotify (which, unlike inotify, tells which process acted) and
// yields FileIO Create/Write/Read/Rename/Delete events with the file's path. Needs root, as a
// kernel ETW session needs administrator rights.
using System.Buffers.Binary;
using System.Text;

namespace ETDucky.Core.Capture;

internal sealed class FileActivityWatcher : IDisposable
{
    private const uint FanReportDfidName = 0x400 | 0x800;
    private const ulong FanAccess = 0x1, FanModify = 0x2, FanCreate = 0x100, FanDelete = 0x200, FanRename = 0x10000000;
    private const ulong FanEventOnChild = 0x08000000, FanOnDir = 0x40000000;
    private const byte InfoDfidName = 2, InfoOldDfidName = 10, InfoNewDfidName = 12;

    private readonly LocalActivitySession _session;
    private readonly Action<RawEtwEvent> _onEvent;
    private readonly byte[] _buffer = new byte[64 * 1024];
    /// <summary>Watched directories by their file handle, which fanotify reports instead of a path.</summary>
    private readonly Dictionary<string, string> _directories = new();

    public FileActivityWatcher(LocalActivitySession session, string folder, Action<RawEtwEvent> onEvent)
    {
        _session = session;
        _onEvent = onEvent;
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        Fd = Libc.fanotify_init(Libc.FanNonBlock | FanReportDfidName, 0);
        if (Fd < 0) throw Libc.Error("fanotify_init");
        Watch(folder);
        foreach (var sub in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)) Watch(sub);
    }

    public int Fd { get; }

    private void Watch(string directory)
    {
        var mask = FanAccess | FanModify | FanCreate | FanDelete | FanRename | FanEventOnChild | FanOnDir;
        if (Libc.fanotify_mark(Fd, Libc.FanMarkAdd, mask, Libc.AtFdCwd, directory) < 0) throw Libc.Error("fanotify_mark " + directory);
        var handle = new byte[8 + 128];
        BinaryPrimitives.WriteUInt32LittleEndian(handle, 128);
        if (Libc.name_to_handle_at(Libc.AtFdCwd, directory, handle, out _, 0) < 0) throw Libc.Error("name_to_handle_at " + directory);
        _directories[HandleKey(handle, 0)] = directory;
    }

    /// <summary>A struct file_handle (handle_bytes, handle_type, f_handle) at <paramref name="offset"/> as a lookup key.</summary>
    private static string HandleKey(byte[] buffer, int offset)
    {
        var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
        return Convert.ToHexString(buffer, offset + 4, 4 + length);
    }

    /// <summary>Reads and dispatches the queued events.</summary>
    public void ReadAll() => Libc.ReadFanotify(Fd, _buffer, Dispatch);

    /// <summary>
    /// One fanotify event: metadata (event_len, vers, reserved, metadata_len, mask, fd, pid), then
    /// info records (type, pad, len, fsid, file_handle, name). Merged events carry several mask bits.
    /// </summary>
    private void Dispatch(byte[] buffer, int offset, int eventLength)
    {
        var metadataLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset + 6));
        var mask = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset + 8));
        var pid = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 20));
        string? path = null, oldPath = null, newPath = null;
        for (var info = offset + metadataLength; info + 4 <= offset + eventLength;)
        {
            var type = buffer[info];
            var infoLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(info + 2));
            if (infoLength == 0) break;
            if (type is InfoDfidName or InfoOldDfidName or InfoNewDfidName
                && _directories.TryGetValue(HandleKey(buffer, info + 12), out var directory))
            {
                var nameStart = info + 20 + (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(info + 12));
                var nameEnd = Array.IndexOf(buffer, (byte)0, nameStart, info + infoLength - nameStart);
                var name = Encoding.UTF8.GetString(buffer, nameStart, (nameEnd < 0 ? info + infoLength : nameEnd) - nameStart);
                var full = name == "." ? directory : Path.Combine(directory, name);
                if (type == InfoDfidName) path = full;
                else if (type == InfoOldDfidName) oldPath = full;
                else newPath = full;
            }
            info += infoLength;
        }

        var isDirectory = (mask & FanOnDir) != 0;
        if (path != null)
        {
            if ((mask & FanCreate) != 0)
            {
                if (isDirectory) TryWatch(path);
                Emit("Create", pid, path);
            }
            if ((mask & FanModify) != 0) Emit("Write", pid, path);
            if ((mask & FanAccess) != 0) Emit(isDirectory ? "DirEnum" : "Read", pid, path);
            if ((mask & FanDelete) != 0) Emit("Delete", pid, path);
        }
        if ((mask & FanRename) != 0 && (oldPath ?? newPath) is { } renamed)
        {
            var payload = new Dictionary<string, object?> { ["FileName"] = renamed };
            if (oldPath != null && newPath != null) payload["NewFileName"] = newPath;
            _onEvent(_session.KernelEvent("FileIO", "Rename", pid, payload));
        }
    }

    private void TryWatch(string directory)
    {
        try { Watch(directory); }
        catch (IOException) { }
    }

    private void Emit(string opcode, int pid, string path) =>
        _onEvent(_session.KernelEvent("FileIO", opcode, pid, new Dictionary<string, object?> { ["FileName"] = path }));

    public void Dispose() => Libc.close(Fd);
}
