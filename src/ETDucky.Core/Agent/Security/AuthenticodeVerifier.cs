/*
 * Asks Windows whether a file carries a valid Authenticode signature and reduces the answer to
 * true or false. The path goes into a file-info struct, which is copied into unmanaged memory. The
 * trust-data struct points at that block and is passed by reference to WinVerifyTrust along with
 * the action GUID, and the block is freed afterwards on every path.
 */
using System.Runtime.InteropServices;

namespace JalnoLia.Agent.Security;

/// <summary>
/// Checks a file's Authenticode signature with Windows' own trust verification (WinVerifyTrust,
/// the generic verify action, whole-chain revocation). Where the platform cannot verify, the
/// answer is false, so a caller that requires a signature refuses the file.
/// </summary>
public static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static bool HasValidSignature(string filePath)
    {
        // Non-Windows hosts and paths that do not exist return false before any native call is
        // made.
        if (!OperatingSystem.IsWindows() || !File.Exists(filePath)) return false;

        // The size fields tell the native API which struct layout it was given, so they must equal
        // the marshaled sizes of these declarations.
        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // The native trust data holds only a pointer to the file info, so the struct is
            // written into the block first. The false argument is used because the block is
            // freshly allocated and holds nothing to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UIChoice = 2,              // WTD_UI_NONE
                RevocationChecks = 1,      // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,           // WTD_CHOICE_FILE
                FileInfo = fileInfoPtr,
                StateAction = 0,           // WTD_STATEACTION_IGNORE
            };
            var action = GenericVerifyV2;
            // Only a zero return counts as valid; every other status code, such as one for an
            // unsigned or untrusted file, gives false.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // If wintrust.dll or its entry point cannot be loaded, the answer is false; any other
            // exception still propagates to the caller.
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so this order must match the native
    /// struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UrlReference;
        public uint ProvFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }
}
