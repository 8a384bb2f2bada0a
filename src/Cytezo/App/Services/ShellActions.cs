using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using CyteZo.App.Services;

namespace Cytezo.App.Services;

/// <summary>What the window asks of the Windows shell for a path.</summary>
public interface IShellActions
{
    void Open(string path);
    void OpenLocation(string path, bool isDirectory);
    void CopyText(string text);
    void ShowProperties(string path);
}

/// <summary>
/// Open and Open location hand on to <see cref="FileManagerLauncher"/>; the clipboard is WPF's;
/// Properties is the shell's own "properties" verb.
/// </summary>
public sealed class ShellActions : IShellActions
{
    private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
    private const int SW_SHOW = 5;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);

    public void Open(string path) => FileManagerLauncher.Open(path);

    /// <summary>Shows the item selected in its folder; a drive root, which has no folder, opens itself.</summary>
    public void OpenLocation(string path, bool isDirectory)
    {
        if (isDirectory && Path.GetDirectoryName(path) is null)
            FileManagerLauncher.Open(path);
        else
            FileManagerLauncher.Reveal(path);
    }

    public void CopyText(string text) => System.Windows.Clipboard.SetText(text);

    public void ShowProperties(string path)
    {
        var info = new SHELLEXECUTEINFO
        {
            cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
            fMask = SEE_MASK_INVOKEIDLIST,
            lpVerb = "properties",
            lpFile = path,
            nShow = SW_SHOW,
        };
        if (!ShellExecuteEx(ref info))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
