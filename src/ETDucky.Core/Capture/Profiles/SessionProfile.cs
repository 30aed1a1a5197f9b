using ETDucky.Core.Capture.Dynamic;

namespace ETDucky.Core.Capture.Profiles;

/// <summary>What a capture session enables: kernel event groups and user-mode providers.</summary>
public class SessionProfile
{
    public string Name { get; set; } = string.Empty;
    public int Version { get; set; }
    public string Description { get; set; } = string.Empty;
    public KernelProviderConfig KernelProviders { get; set; } = new();
    public UserModeProviderConfig UserModeProviders { get; set; } = new();

    /// <summary>Drop the events of the capturing process itself.</summary>
    public bool SkipOwnProcessEvents { get; set; }
}

/// <summary>The kernel logger's event groups; all off by default.</summary>
public class KernelProviderConfig
{
    public bool FileSystem { get; set; }
    public bool Registry { get; set; }
    public bool Process { get; set; }
    public bool Network { get; set; }
    public bool Memory { get; set; }
    public bool Disk { get; set; }
    public bool Thread { get; set; }
    public bool ImageLoad { get; set; }
    public bool ContextSwitch { get; set; }
    public bool Power { get; set; }
    public bool SystemCall { get; set; }
}

public class UserModeProviderConfig
{
    public List<ProviderSpec> Providers { get; set; } = new();
}
