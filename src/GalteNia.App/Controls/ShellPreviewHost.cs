/*
 * Shows a file inside the app through the preview handler the Windows registry names for its
 * extension, drawn into a small "static" child window that WPF sizes to the control. Setting
 * FilePath or building the window runs Load, which first releases any earlier handler, then finds
 * the handler's CLSID with HandlerFor and starts it out of process or else in process. It hands
 * the handler the file as a stream, shell item or path, gives it the window and a pixel rectangle,
 * and starts the preview. Resizes pass a new rectangle to the live handler, and tearing down the
 * window unloads it before the window is destroyed. A failure leaves no handler attached and
 * raises Failed with a reason.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace GalteNia.App.Controls;

/// <summary>
/// Hosts the Windows shell's own preview handler — the one File Explorer uses
/// for its preview pane — for uncommon formats. The handler renders into a
/// plain child window owned by this host.
/// </summary>
public sealed partial class ShellPreviewHost : HwndHost
{
    /// <summary>
    /// Any change of path, including to null, reloads; because Load releases the old handler first,
    /// clearing the path also empties the pane.
    /// </summary>
    public static readonly DependencyProperty FilePathProperty =
        DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(ShellPreviewHost),
            new PropertyMetadata(null, (d, _) => ((ShellPreviewHost)d).Load()));

    public string? FilePath
    {
        get => (string?)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    /// <summary>Raised when the format has no handler or the handler fails;
    /// the pane is left blank rather than broken.</summary>
    public event EventHandler<string>? Failed;

    /// <summary>
    /// Child window the handler draws into; it is 0 before BuildWindowCore and after
    /// DestroyWindowCore, and Load does nothing while it is 0.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Set only after the handler has taken the file, so OnRenderSizeChanged never resizes a
    /// half-initialised handler.
    /// </summary>
    private IPreviewHandler? _handler;
    /// <summary>
    /// Kept apart from _handler so Unload can release the object even when setup failed before
    /// _handler was assigned.
    /// </summary>
    private object? _comObject;

    /// <summary>The handler a format names in the registry, or null when the
    /// shell has none.</summary>
    public static Guid? HandlerFor(string extension)
    {
        // A path with no extension has nothing to look up.
        if (string.IsNullOrEmpty(extension))
        {
            return null;
        }

        try
        {
            var roots = Registry.ClassesRoot;
            // Lookup order is the extension's own ShellEx key, then the ProgID named by the
            // extension's default value, then SystemFileAssociations; the first string found wins,
            // and a missing key anywhere gives null through the null-conditional chain.
            var key = roots.OpenSubKey(extension + "\\ShellEx\\" + PreviewHandlerKey)?.GetValue(null) as string;
            if (key is null)
            {
                // The extension may point at a ProgID of its own.
                if (roots.OpenSubKey(extension)?.GetValue(null) is string progId)
                {
                    key = roots.OpenSubKey(progId + "\\ShellEx\\" + PreviewHandlerKey)?.GetValue(null) as string;
                }
            }

            // Some formats carry the handler on the system-wide SystemFileAssociations
            // entry rather than their own ProgID.
            if (key is null)
            {
                var systemFile = roots.OpenSubKey(
                    "SystemFileAssociations\\" + extension + "\\ShellEx\\" + PreviewHandlerKey)
                    ?.GetValue(null) as string;
                if (systemFile is not null)
                {
                    key = systemFile;
                }
            }

            // A value that is not a valid GUID counts as no handler, so Load reports "no preview
            // handler".
            return key is not null && Guid.TryParse(key, out var clsid) ? clsid : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // Registry access errors count as no handler instead of failing the caller.
            return null;
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // The 1×1 size is only a start; WPF resizes the hosted window when it arranges this host.
        _hwnd = CreateWindowEx(0, "static", "",
            WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 1, 1, hwndParent.Handle, 0, 0, 0);
        // Queued, not called now: if FilePath was set before the window existed, Load returned
        // early, and this run picks that path up once the handle exists.
        _ = Dispatcher.BeginInvoke(Load);
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The handler is detached while its parent window still exists; zeroing _hwnd afterwards
        // makes any later Load return early.
        Unload();
        DestroyWindow(hwnd.Handle);
        _hwnd = 0;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_handler is null)
        {
            return;
        }

        var rect = ClientRect();
        // A handler that rejects the new size keeps its old one, and the error is dropped so
        // layout goes on.
        try { _handler.SetRect(ref rect); }
        catch (COMException) { }
    }

    private RECT ClientRect()
    {
        // Handlers work in physical pixels, so the device-independent size is scaled and rounded
        // up: at 150% a width of 300.5 becomes Ceiling(450.75) = 451.
        var dpi = VisualTreeHelper.GetDpi(this);
        return new RECT
        {
            Left = 0,
            Top = 0,
            Right = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX),
            Bottom = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)
        };
    }

    /// <summary>(Re)attaches a handler to the current file; a format with none,
    /// or one that fails, raises <see cref="Failed"/>.</summary>
    private void Load()
    {
        // Releasing first means switching files never leaves two handlers on one window.
        Unload();
        var path = FilePath;
        if (_hwnd == 0 || string.IsNullOrEmpty(path))
        {
            return;
        }

        var extension = Path.GetExtension(path);
        if (HandlerFor(extension) is not { } clsid)
        {
            Failed?.Invoke(this, "no preview handler");
            return;
        }

        try
        {
            // Null from both contexts becomes a COMException, so the catch below treats it like
            // any other failure.
            _comObject = Create(clsid, CLSCTX_LOCAL_SERVER) ?? Create(clsid, CLSCTX_INPROC_SERVER)
                ?? throw new COMException("the preview handler could not be started");

            var initialized = false;
            // The interfaces are tried as stream, then shell item, then plain path; only the first
            // one the object supports is used.
            if (_comObject is IInitializeWithStream withStream)
            {
                // The file is opened read-only without denying other processes access; a failing
                // HRESULT is raised as an exception.
                Marshal.ThrowExceptionForHR(SHCreateStreamOnFileEx(path, STGM_READ | STGM_SHARE_DENY_NONE, 0, false, 0, out var stream));
                withStream.Initialize(stream, 0);
                initialized = true;
            }
            else if (_comObject is IInitializeWithItem withItem)
            {
                var iid = typeof(IShellItem).GUID;
                Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, 0, ref iid, out var item));
                withItem.Initialize(item, 0);
                initialized = true;
            }
            else if (_comObject is IInitializeWithFile withFile)
            {
                withFile.Initialize(path, 0);
                initialized = true;
            }

            // A handler that supports none of the three cannot be given the file.
            if (!initialized)
            {
                throw new COMException("the preview handler takes no file");
            }

            // Throws InvalidCastException when the object is not a preview handler, which the
            // catch below handles.
            _handler = (IPreviewHandler)_comObject;
            var rect = ClientRect();
            // SetWindow comes before DoPreview so the handler has a parent and a rectangle to draw
            // into.
            _handler.SetWindow(_hwnd, ref rect);
            _handler.DoPreview();
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
            or UnauthorizedAccessException or ArgumentException or IOException or NotImplementedException)
        {
            // Only the file name goes to the log, not the full path.
            Serilog.Log.Warning("Preview handler for {File} failed: {Reason}", Path.GetFileName(path), ex.Message);
            // Releases whatever was created before the failure, leaving _handler null so resizes
            // are skipped.
            Unload();
            Failed?.Invoke(this, ex.Message);
        }
    }

    /// <summary>
    /// Can run any number of times: each step is guarded and both fields end null.
    /// </summary>
    private void Unload()
    {
        if (_handler is not null)
        {
            // An error from the handler's own unload is ignored so the object is still released
            // below.
            try { _handler.Unload(); }
            catch (COMException) { }
        }
        _handler = null;
        if (_comObject is not null && Marshal.IsComObject(_comObject))
        {
            // Drops every reference the runtime wrapper holds at once, rather than keeping the
            // handler alive until garbage collection.
            try { Marshal.FinalReleaseComObject(_comObject); }
            catch (ArgumentException) { }
        }
        _comObject = null;
    }

    /// <summary>Creates the handler in the given server context; null when it
    /// cannot be created there. Out-of-process is tried first, so a crashing
    /// handler does not take the app with it.</summary>
    private static object? Create(Guid clsid, uint context)
    {
        var iid = new Guid("00000000-0000-0000-C000-000000000046"); // IUnknown
        // 0 is S_OK; any other result, success codes included, gives null so the next context can
        // be tried.
        return CoCreateInstance(ref clsid, 0, context, ref iid, out var value) == 0 ? value : null;
    }

    /// <summary>
    /// Same GUID as IPreviewHandler below; the registry names a format's preview handler under a
    /// ShellEx subkey of this name.
    /// </summary>
    private const string PreviewHandlerKey = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";

    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    /// <summary>
    /// Server contexts for CoCreateInstance, used through Create.
    /// </summary>
    private const uint CLSCTX_INPROC_SERVER = 0x1;
    private const uint CLSCTX_LOCAL_SERVER = 0x4;
    /// <summary>
    /// Open flags for SHCreateStreamOnFileEx: read access, sharing with everyone.
    /// </summary>
    private const uint STGM_READ = 0x00000000;
    private const uint STGM_SHARE_DENY_NONE = 0x00000040;

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid rclsid, nint pUnkOuter, uint dwClsContext,
        ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint dwAttributes,
        bool fCreate, nint pstmTemplate, out System.Runtime.InteropServices.ComTypes.IStream ppstm);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string pszPath, nint pbc, ref Guid riid, out IShellItem ppv);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName,
        int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    /// <summary>
    /// These COM interfaces are declared by hand, so their methods must stay in native order: calls
    /// go through the vtable by position.
    /// </summary>
    [ComImport]
    [Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    [ComImport]
    [Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithItem
    {
        void Initialize(IShellItem psi, uint grfMode);
    }

    /// <summary>The shell item handed to an item-initialised preview handler; only passed on, never called here.</summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out nint ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }

    [ComImport]
    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithStream
    {
        void Initialize(System.Runtime.InteropServices.ComTypes.IStream pstream, uint grfMode);
    }

    [ComImport]
    [Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandler
    {
        void SetWindow(nint hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out nint phwnd);
        /// <summary>
        /// PreserveSig hands back the raw result instead of turning a non-zero HRESULT into an
        /// exception.
        /// </summary>
        [PreserveSig]
        uint TranslateAccelerator(ref MSG pmsg);
    }

    /// <summary>
    /// Field order matches the native RECT passed by reference to SetWindow and SetRect.
    /// </summary>
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        /// <summary>
        /// Together x and y hold the message's cursor point, the last field of the native MSG.
        /// </summary>
        public int x, y;
    }
}
