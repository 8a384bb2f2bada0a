/*
 * Declares the P/Invoke bindings and matching struct layouts for a native volume scanner library,
 * with calls to scan a volume into a result structure, free a result, read the last error and
 * query the library's ABI version.
 */
using System.Runtime.InteropServices;

namespace Cytezo.Platform.Windows.Native;

internal static class NativeScannerInterop
{
    internal const string Dll = "Cytezo.Scanner.Native.dll";
    internal const string ScanEntryPoint = "fs_scan_volume_v2";
    internal const string FreeEntryPoint = "fs_free_scan_v2";
    /// <summary>
    /// Version 2, matching the _v2 suffix on the scan and free entry points.
    /// </summary>
    internal const uint ExpectedAbiVersion = 2;
    /// <summary>
    /// Each flag is a distinct power of two, so they combine bitwise in FsRecordV2.flags; for
    /// example 1 | 8 = 9 marks a hidden directory.
    /// </summary>
    internal const uint FlagDirectory = 1;
    internal const uint FlagReparse = 2;
    internal const uint FlagSizeUnknown = 4;
    internal const uint FlagHidden = 8;
    internal const uint FlagSystem = 16;
    internal const uint FlagHardLink = 32;
    internal const int RcOk = 0;
    internal const int RcCancelled = -6;

    /// <summary>
    /// The volume string is marshalled as UTF-16, while the cancel flag, progress and result
    /// arguments are raw pointers, so the caller supplies that memory. The search-path attribute
    /// limits DLL lookup to the assembly's own directory.
    /// </summary>
    [DllImport(Dll, EntryPoint = ScanEntryPoint, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    internal static extern int Scan(string volume, nint cancelFlag, nint progress, nint result);

    [DllImport(Dll, EntryPoint = FreeEntryPoint, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    internal static extern void Free(nint result);

    [DllImport(Dll, EntryPoint = "fs_last_error", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    internal static extern nint LastError();

    [DllImport(Dll, EntryPoint = "fs_abi_version", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    internal static extern uint AbiVersion();

    /// <summary>
    /// Sequential layout keeps field order identical to the native record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FsRecordV2
    {
        public ulong id;
        public ulong parent_id;
        public ulong size_bytes;
        public ulong allocated_bytes;
        public long modified_filetime;
        public ulong name_offset;
        public uint name_length;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsScanProgress
    {
        public uint phase;
        /// <summary>
        /// Explicit padding places processed at byte offset 8.
        /// </summary>
        public uint reserved;
        public ulong processed;
        public ulong total;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsScanResult
    {
        public nint records;
        public ulong count;
        public nint names;
        public ulong names_length;
    }
}
