/*
 * Turns each raw ETW event into a SystemEvent, or into null when nothing should be shown. Map
 * sends every event from a provider other than the kernel logger to MapUserMode, which never
 * returns null. Kernel events are chosen by task name, then by opcode, using three
 * case-insensitive tables. Every path ends in Build, which fills the shared fields, takes Result
 * and Duration from status and timing payload fields, and turns the remaining payload into
 * Details. Text and Int are the only ways payload values are read.
 */
using System.Globalization;
using ETDucky.Core.Models;

namespace ETDucky.Core.Capture;

/// <summary>
/// Maps raw ETW events to <see cref="SystemEvent"/>s: kernel FileIO/DiskIO, Registry,
/// Process/Thread/Image and TcpIp/UdpIp events by their task and opcode, user-mode provider events
/// by their provider. Rundown and bookkeeping events (DCStart, FileRundown, OperationEnd, ...) and
/// kernel groups with nothing to show (page faults, context switches, system calls) map to null.
/// </summary>
public static class SystemEventMapper
{
    /// <summary>
    /// Keys are kernel FileIO opcode names and values become Operation. An opcode that is not
    /// listed, such as OperationEnd, fails the guard on the FileIO case, so the event falls through
    /// to default and maps to null.
    /// </summary>
    private static readonly Dictionary<string, string> FileOps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Create"] = "CreateFile", ["Read"] = "ReadFile", ["Write"] = "WriteFile", ["Delete"] = "DeleteFile",
        ["Rename"] = "RenameFile", ["Close"] = "CloseFile", ["Cleanup"] = "CleanupFile", ["Flush"] = "FlushFile",
        ["QueryInfo"] = "QueryFileInfo", ["SetInfo"] = "SetFileInfo", ["DirEnum"] = "DirectoryEnum",
    };

    /// <summary>
    /// Some keys, such as Create, Delete, Close and Flush, also appear in FileOps. The tables stay
    /// separate because the task name picks which table is consulted.
    /// </summary>
    private static readonly Dictionary<string, string> RegistryOps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Create"] = "RegCreateKey", ["Open"] = "RegOpenKey", ["Delete"] = "RegDeleteKey", ["Query"] = "RegQueryKey",
        ["SetValue"] = "RegSetValue", ["DeleteValue"] = "RegDeleteValue", ["QueryValue"] = "RegQueryValue",
        ["EnumerateKey"] = "RegEnumKey", ["EnumerateValueKey"] = "RegEnumValue", ["Close"] = "RegCloseKey",
        ["SetInformation"] = "RegSetInfoKey", ["Flush"] = "RegFlushKey",
    };

    /// <summary>
    /// Only used for TcpIp; UdpIp is handled inline, where Send and Recv are the only opcodes
    /// mapped.
    /// </summary>
    private static readonly Dictionary<string, string> NetworkOps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Connect"] = "TcpConnect", ["Accept"] = "TcpAccept", ["Disconnect"] = "TcpDisconnect", ["Send"] = "TcpSend",
        ["Recv"] = "TcpReceive", ["Retransmit"] = "TcpRetransmit", ["Reconnect"] = "TcpReconnect",
    };

    /// <summary>Payload fields that are kernel pointers or bookkeeping, never shown in Details.</summary>
    private static readonly HashSet<string> HiddenFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "IrpPtr", "FileObject", "FileKey", "Handle", "UniqueProcessKey", "PageDirectoryBase", "Irp",
        "connid", "seqnum", "startime", "endtime", "Index",
    };

    /// <summary>User-mode providers whose events are network activity; the others count as process activity.</summary>
    private static readonly string[] NetworkProviderWords = { "DNS", "WinHttp", "WinINet", "Firewall", "WLAN", "TCPIP", "NDIS" };

    public static SystemEvent? Map(RawEtwEvent e)
    {
        // Any GUID other than the kernel logger's counts as user mode, whatever its provider name
        // says.
        if (e.ProviderGuid != RawEtwEvent.KernelProviderGuid) return MapUserMode(e);
        // A null opcode becomes empty, because TryGetValue throws on a null key. An empty opcode
        // matches no table key and no literal, so such events map to null.
        var opcode = e.OpcodeName ?? string.Empty;
        switch (e.TaskName)
        {
            case "FileIO" when FileOps.TryGetValue(opcode, out var op):
                return Build(e, EventType.FileSystem, op, Text(e, "FileName"), "FileName");
            // Unlike the table lookups, this comparison is case-sensitive: only "Read" and "Write"
            // give DiskRead and DiskWrite.
            case "DiskIO" when opcode is "Read" or "Write":
                return Build(e, EventType.FileSystem, "Disk" + opcode, Text(e, "FileName"), "FileName");
            case "Registry" when RegistryOps.TryGetValue(opcode, out var op):
                var value = Text(e, "ValueName");
                var key = Text(e, "KeyName");
                // Example: KeyName "\Registry\Machine\Software\X" with ValueName "Path" gives
                // "\Registry\Machine\Software\X\Path". With no value name, the path is just the
                // key.
                return Build(e, EventType.Registry, op, string.IsNullOrEmpty(value) ? key : key + "\\" + value, "KeyName", "ValueName");
            case "Process" when opcode is "Start" or "Stop":
                // The process started or stopped is the event's subject, whichever process logged it.
                var process = Build(e, EventType.Process, "Process" + opcode, Text(e, "ImageFileName"), "ImageFileName");
                // The PID in the payload wins over the event header's PID; the header PID is used
                // only when the field is missing.
                process.ProcessId = Int(e, "ProcessID") ?? e.ProcessId;
                // This overwrites the Result that Build derived from Status. ExitStatus 5 gives
                // "FAILED (exit code 5)", while 0 or a missing field gives SUCCESS. Start events
                // keep Build's result.
                if (opcode == "Stop") process.Result = Int(e, "ExitStatus") is int code and not 0 ? $"FAILED (exit code {code})" : "SUCCESS";
                return process;
            case "Thread" when opcode is "Start" or "Stop":
                // Thread events carry no path, so their whole payload, apart from the hidden
                // fields, ends up in Details.
                return Build(e, EventType.Process, "Thread" + opcode, null);
            case "Image" when opcode is "Load" or "Unload":
                return Build(e, EventType.Process, "Image" + opcode, Text(e, "FileName"), "FileName");
            case "TcpIp" or "UdpIp":
                // IPv6 events are the same operations with an "IPV6" suffix.
                var name = opcode.EndsWith("IPV6", StringComparison.OrdinalIgnoreCase) ? opcode[..^4] : opcode;
                // Only UDP send and receive are mapped; every other UdpIp opcode gives null.
                if (e.TaskName == "UdpIp") return name is "Send" or "Recv" ? MapNetwork(e, name == "Send" ? "UdpSend" : "UdpReceive") : null;
                return NetworkOps.TryGetValue(name, out var tcpOp) ? MapNetwork(e, tcpOp) : null;
            default:
                return null;
        }
    }

    private static SystemEvent MapNetwork(RawEtwEvent e, string operation)
    {
        var destination = Text(e, "daddr");
        var port = Int(e, "dport");
        var evt = Build(e, EventType.Network, operation,
            $"{Text(e, "saddr")}:{Int(e, "sport")} -> {destination}:{port}", "saddr", "sport", "daddr", "dport", "PID");
        // The payload PID names the connection's owner; the header PID is the fallback.
        evt.ProcessId = Int(e, "PID") ?? e.ProcessId;
        evt.DestinationIP = destination;
        evt.DestinationPort = port;
        return evt;
    }

    private static SystemEvent MapUserMode(RawEtwEvent e)
    {
        // The match is a case-insensitive substring test, so "Microsoft-Windows-DNS-Client"
        // contains "DNS" and counts as network.
        var network = NetworkProviderWords.Any(w => e.ProviderName.Contains(w, StringComparison.OrdinalIgnoreCase));
        // With no task name the operation is "Event1001" for event ID 1001. A task with no opcode
        // gives the task name alone; otherwise the result is "Task/Opcode".
        var operation = string.IsNullOrEmpty(e.TaskName) ? $"Event{e.EventId}"
            : string.IsNullOrEmpty(e.OpcodeName) ? e.TaskName : $"{e.TaskName}/{e.OpcodeName}";
        return Build(e, network ? EventType.Network : EventType.Process, operation, null);
    }

    /// <summary>
    /// The common fields: the result from an NTSTATUS field when there is one (else SUCCESS), the
    /// duration from ElapsedTimeMSec, and the other payload fields as Details.
    /// </summary>
    private static SystemEvent Build(RawEtwEvent e, EventType type, string operation, string? path, params string[] shown)
    {
        // Excludes the fields already shown, the hidden fields, and the status and timing fields
        // that go into Result and Duration. Values that render empty are dropped, and the rest
        // become "Key=Value" pairs joined by "; ". Matching against shown is case-sensitive, while
        // matching against HiddenFields is not.
        var details = e.Payload
            .Where(p => !shown.Contains(p.Key) && !HiddenFields.Contains(p.Key) && p.Key is not ("Status" or "NtStatus" or "ElapsedTimeMSec"))
            .Select(p => (p.Key, Text: Convert.ToString(p.Value, CultureInfo.InvariantCulture)))
            .Where(p => !string.IsNullOrEmpty(p.Text))
            .Select(p => $"{p.Key}={p.Text}");
        // Empty path and empty Details both become null. Result comes from Status, then NtStatus,
        // then 0, which gives SUCCESS. Duration is 0 when ElapsedTimeMSec is missing or null.
        return new SystemEvent
        {
            Timestamp = e.Timestamp,
            Type = type,
            ProviderName = e.ProviderName,
            ProcessName = e.ProcessName,
            ProcessId = e.ProcessId,
            Operation = operation,
            Path = string.IsNullOrEmpty(path) ? null : path,
            Result = StatusText(Int(e, "Status") ?? Int(e, "NtStatus") ?? 0),
            Details = string.Join("; ", details) is { Length: > 0 } text ? text : null,
            Duration = e.Payload.TryGetValue("ElapsedTimeMSec", out var ms) && ms != null ? Convert.ToDouble(ms, CultureInfo.InvariantCulture) : 0,
        };
    }

    /// <summary>NTSTATUS codes under the names the Events page's result filter and legend use.</summary>
    public static string StatusText(int status) => unchecked((uint)status) switch
    {
        0 => "SUCCESS",
        0x103 => "PENDING",
        0x104 => "REPARSE",
        0x80000005 => "BUFFER_OVERFLOW",
        0x80000006 => "NO_MORE_FILES",
        0xC000000D => "INVALID_PARAMETER",
        0xC0000022 => "ACCESS_DENIED",
        0xC0000034 => "NOT_FOUND",
        0xC0000035 => "FILE_EXISTS",
        0xC000003A => "PATH_NOT_FOUND",
        0xC0000043 => "SHARING_VIOLATION",
        0xC000007F => "DISK_FULL",
        0xC00000B5 => "TIMEOUT",
        var code => $"ERROR 0x{code:X8}",
    };

    /// <summary>
    /// A missing field gives null, while a field present with a null value gives an empty string.
    /// Callers treat both alike through IsNullOrEmpty.
    /// </summary>
    private static string? Text(RawEtwEvent e, string field) =>
        e.Payload.TryGetValue(field, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// The value is read as Int64 and then wrapped to int. An NTSTATUS carried as 3221225506
    /// becomes -1073741790, and StatusText casts it back to 0xC0000022, giving ACCESS_DENIED.
    /// </summary>
    private static int? Int(RawEtwEvent e, string field) =>
        e.Payload.TryGetValue(field, out var value) && value != null ? unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture)) : null;
}
