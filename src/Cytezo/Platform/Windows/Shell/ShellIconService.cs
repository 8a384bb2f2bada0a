/*
 * Supplies small Explorer icons and type names for drives, folders and files, caching each by
 * drive root, a shared folder key or file extension so most lookups never touch the disk. Generic
 * icons and type names are fetched on the calling thread through SHGetFileInfo. For executables,
 * shortcuts, icon files and similar kinds, GetIcon returns the generic extension icon at once and
 * hands the path to Enqueue. A single background STA worker then loads the file's own icon, stores
 * it in a size-capped cache and posts it to every waiting caller's dispatcher.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Cytezo.Platform.Windows.Shell;

/// <summary>
/// Resolves shell (“Explorer-style”) icons for paths, with caching.
/// Concurrent-safe: per-file icons are fetched off the UI thread.
/// Falls back gracefully when an icon can’t be retrieved.
/// </summary>
public sealed class ShellIconService
{
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    /// <summary>Return the icon of the file <i>type</i> without touching disk per path (cacheable).</summary>
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    /// <summary>Also return the type name (“JPEG image”, “File folder”, “Local Disk”…).</summary>
    private const uint SHGFI_TYPENAME = 0x400;
    /// <summary>
    /// These attributes go with SHGFI_USEFILEATTRIBUTES, so the shell treats made-up names such as
    /// "folder" or "file.pdf" as a directory or plain file without looking them up on disk.
    /// </summary>
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>Extensions whose icon is sourced from the file itself (may be heavy) — cached per file.</summary>
    private static readonly HashSet<string> PerFileIconExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".ico", ".lnk", ".url", ".cur", ".ani", ".msc", ".cpl", ".scr", ".appref-ms" };

    /// <summary>
    /// Mirrors the shell's fixed-size structure with 260- and 80-character inline strings;
    /// Marshal.SizeOf of this struct is passed as the buffer size on every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO { public IntPtr hIcon; public int iIcon; public uint dwAttributes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>Generic icons keyed by drive root, folder or extension.</summary>
    private readonly ConcurrentDictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Per-file icons for .exe/.ico/.lnk etc., fetched off-thread and upgraded in place.</summary>
    private readonly ConcurrentDictionary<string, ImageSource?> _fileIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed like _cache; an empty string records that the shell gave no name, so failed lookups
    /// are cached too.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _typeNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Callbacks waiting for a queued per-file icon, served by one background STA worker.</summary>
    private readonly Dictionary<string, List<(Dispatcher, Action<ImageSource?>)>> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _pending, the lazy creation of _queue, and the worker's update of _fileIcons.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Created with its worker on the first Enqueue; nothing in this class completes it, so the
    /// background worker keeps waiting for paths.
    /// </summary>
    private BlockingCollection<string>? _queue;
    /// <summary>
    /// When this many per-file icons are cached, the whole cache is cleared rather than trimmed.
    /// </summary>
    private const int MaxPerFileIcons = 4096;

    /// <param name="onUpdated">Invoked on the captured UI thread when a better icon arrives (for per-file kinds).</param>
    public ImageSource? GetIcon(string path, bool isDirectory, bool isVolumeRoot = false, Action<ImageSource?>? onUpdated = null)
    {
        // Drive roots are queried by their real path with no attribute flag, so each root gets its
        // own cache entry.
        if (isVolumeRoot) return _cache.GetOrAdd("<drive>" + path, _ => Load(path, 0, 0));
        if (isDirectory) return _cache.GetOrAdd("<folder>", _ => Load("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES));

        var ext = Path.GetExtension(path);
        var key = string.IsNullOrEmpty(ext) ? "<noext>" : ext;
        // Extensions share one entry regardless of case: "a.JPG" and "b.jpg" both map to the
        // cached icon for "file.JPG" or "file.jpg", whichever was loaded first.
        var generic = _cache.GetOrAdd(key, k => Load("file" + (k == "<noext>" ? "" : k), FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES));
        // .exe / .ico / .lnk… each one shows a per-file icon; serve the cached generic now, queue the real one
        if (onUpdated is null || !PerFileIconExtensions.Contains(ext)) return generic;
        // Returns an icon the worker already stored; after an eviction the path is queued again.
        if (_fileIcons.TryGetValue(path, out var own)) return own;

        // Captures the calling thread's dispatcher so onUpdated later runs on that thread.
        Enqueue(path, Dispatcher.CurrentDispatcher, onUpdated);
        return generic;
    }

    /// <summary>Type label via the shell (cheap, no heavy extraction), e.g. "Tài liệu PDF", "Ổ đĩa cục bộ".</summary>
    public string? GetTypeName(string name, bool isDirectory, bool isVolumeRoot = false)
    {
        // The fallback labels mean drive and folder lookups never return null.
        if (isVolumeRoot) return _typeNames.GetOrAdd("<drive>" + name, _ => QueryTypeName(name, 0, 0) ?? "Local Disk");
        if (isDirectory) return _typeNames.GetOrAdd("<folder>", _ => QueryTypeName("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES) ?? "File folder");

        var ext = Path.GetExtension(name);
        var key = string.IsNullOrEmpty(ext) ? "<noext>" : ext;
        if (_typeNames.TryGetValue(key, out var t)) return t!.Length == 0 ? null : t;
        // Written with the indexer rather than GetOrAdd, so two racing threads only repeat the
        // same query.
        var kind = QueryTypeName("file" + (key == "<noext>" ? "" : key), FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES) ?? string.Empty;
        _typeNames[key] = kind;
        return kind.Length == 0 ? null : kind;
    }

    private static string? QueryTypeName(string path, uint attr, uint extraFlags)
    {
        try
        {
            var info = new SHFILEINFO();
            var flags = SHGFI_TYPENAME | extraFlags;
            // A zero return or a blank type name both become null.
            return SHGetFileInfo(path, attr, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero ? null : string.IsNullOrWhiteSpace(info.szTypeName) ? null : info.szTypeName;
        }
        catch { return null; }
    }

    private void Enqueue(string path, Dispatcher dispatcher, Action<ImageSource?> done)
    {
        lock (_gate)
        {
            // A path already queued just gains another waiter, so each file is loaded once however
            // many rows ask for it.
            if (_pending.TryGetValue(path, out var waiters)) { waiters.Add((dispatcher, done)); return; }
            _pending[path] = [(dispatcher, done)];
            if (_queue is null)
            {
                _queue = new BlockingCollection<string>();
                var worker = new Thread(Worker) { IsBackground = true, Name = "Cytezo shell icons" };
                // One STA thread serves every queued path in arrival order.
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start(_queue);
            }
            _queue.Add(path);
        }
    }

    private void Worker(object? state)
    {
        foreach (var path in ((BlockingCollection<string>)state!).GetConsumingEnumerable())
        {
            ImageSource? image = null;
            // allowEmpty is false, so a failure yields null: nothing is cached, no waiter is
            // called, and a later request queues the path again.
            try { image = Load(path, 0, 0, allowEmpty: false); }
            catch { }

            List<(Dispatcher, Action<ImageSource?>)>? waiters;
            lock (_gate)
            {
                // Waiters are taken under the lock, so a request arriving after this point starts
                // a new queue entry instead of being lost.
                _pending.Remove(path, out waiters);
                if (image is not null)
                {
                    if (_fileIcons.Count >= MaxPerFileIcons) _fileIcons.Clear();
                    _fileIcons[path] = image;
                }
            }
            if (image is null || waiters is null) continue;
            foreach (var (dispatcher, callback) in waiters)
            {
                // Each waiter gets the frozen image on its own dispatcher at Background priority;
                // a failing dispatch does not stop the others.
                try { _ = dispatcher.BeginInvoke(DispatcherPriority.Background, callback, image); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Generic lookups never return null: a missing icon becomes the frozen empty drawing, which is
    /// cached as well.
    /// </summary>
    private static ImageSource? Load(string path, uint attr, uint flags) => Load(path, attr, flags, allowEmpty: true);

    private static ImageSource? Load(string path, uint attr, uint flags, bool allowEmpty)
    {
        var info = new SHFILEINFO();
        flags |= SHGFI_ICON | SHGFI_SMALLICON;
        // Without a handle the method returns before the try, so DestroyIcon only ever receives a
        // real handle.
        if (SHGetFileInfo(path, attr, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero) return allowEmpty ? Empty() : null;
        try
        {
            // The HICON is copied into a WPF bitmap, and the finally destroys the native handle
            // whether or not the copy succeeds.
            var source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze(); // safe to share across threads once frozen
            return source;
        }
        catch { return allowEmpty ? Empty() : null; }
        finally { DestroyIcon(info.hIcon); }
    }

    /// <summary>Frozen, empty drawing used when the shell provides no icon.</summary>
    private static ImageSource Empty() { var d = new DrawingImage(); d.Freeze(); return d; }
}
