// Stand-in for PhotinoNET.PhotinoWindow, the native web view window. The native library does not load
// on this machine (it needs a newer glibc), so this window shows nothing: it keeps its properties, logs
// what it is asked to show, raises the window events the app listens to, and WaitForClose blocks until
// Close() is called or the process gets SIGINT/SIGTERM.
using System.Drawing;
using System.Runtime.InteropServices;

namespace PhotinoNET;

public class PhotinoWindow
{
    private readonly ManualResetEventSlim _closed = new();
    private bool _created;
    private Size _size;
    private Point _location;

    public PhotinoWindow(PhotinoWindow parent)
    {
    }

    public string IconFile { get; set; }
    public string Title { get; set; }
    public bool UseOsDefaultSize { get; set; }
    public bool Resizable { get; set; }
    public bool Centered { get; set; }
    public IntPtr WindowHandle => IntPtr.Zero;

    public Size Size
    {
        get => _size;
        set
        {
            _size = value;
            if (_created) WindowSizeChangedHandler?.Invoke(this, value);
        }
    }

    public Point Location
    {
        get => _location;
        set
        {
            _location = value;
            if (_created) WindowLocationChangedHandler?.Invoke(this, value);
        }
    }

    public event EventHandler WindowCreated;
    public event EventHandler<Size> WindowSizeChangedHandler;
    public event EventHandler<Point> WindowLocationChangedHandler;
    public event Func<object, EventArgs, bool> WindowClosing;

    public PhotinoWindow SetWidth(int width)
    {
        Size = new Size(width, _size.Height);
        return this;
    }

    public PhotinoWindow SetHeight(int height)
    {
        Size = new Size(_size.Width, height);
        return this;
    }

    public PhotinoWindow SetDevToolsEnabled(bool enabled) => this;

    public PhotinoWindow SetContextMenuEnabled(bool enabled) => this;

    public PhotinoWindow Load(string url)
    {
        Console.WriteLine($"[window stand-in] {Title}: showing {url}");
        VRC.PackageManagement.VRCLibLogger.LogInfo($"Window shows {url}");
        return this;
    }

    public PhotinoWindow LoadRawString(string content)
    {
        Console.WriteLine($"[window stand-in] {Title}: showing page\n{content}");
        return this;
    }

    public void Invoke(Action action) => action();

    public void WaitForClose()
    {
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        _created = true;
        WindowCreated?.Invoke(this, EventArgs.Empty);
        _closed.Wait();
    }

    public void Close()
    {
        if (_closed.IsSet) return;
        // A handler returning true keeps the window open.
        if (WindowClosing?.Invoke(this, EventArgs.Empty) == true) return;
        _closed.Set();
    }

    private void OnSignal(PosixSignalContext context)
    {
        context.Cancel = true;
        Close();
    }
}
