/*
 * Watches this thread's mouse and keyboard input through Windows hooks, so that clicks in the
 * owner's top-level window can pick compass lines or drag a route endpoint. The owner keeps
 * Snapshot and Endpoint current. A plain left press that hits a line is swallowed, and a release
 * close to it hands the pick to the select callback on the dispatcher. A press on the endpoint
 * starts a captured drag that sends timed Move updates and ends with Commit on release, or with
 * Cancel on Escape, wheel, middle button or lost capture. Dispose removes both hooks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Talvinia.Tools.Route3D.Graphics;

namespace Talvinia.Tools.Route3D.Infrastructure;

internal sealed class CompassMouseInput : IDisposable
{
    private const int WhMouse = 7;
    private const int WhKeyboard = 2;
    private const int WmMouseMove = 512;
    private const int WmLeftDown = 513;
    private const int WmLeftUp = 514;
    private const int WmLeftDoubleClick = 515;
    private const int WmMiddleDown = 519;
    private const int WmWheel = 522;
    private const int WmHorizontalWheel = 526;
    private const int Shift = 16;
    private const int Ctrl = 17;
    private const int Alt = 18;

    /// <summary>
    /// The hook delegates are held in fields so the garbage collector cannot free them while native
    /// code still calls them.
    /// </summary>
    private readonly MouseProc _callback; private readonly KeyboardProc _keyboardCallback;
    private readonly Action<CompassLinePick> _select; private readonly Func<bool> _canSelect;
    private readonly Dispatcher _dispatcher; private readonly IntPtr _root; private IntPtr _hook;
    private IntPtr _keyboardHook;
    private IntPtr _captureWindow;
    /// <summary>
    /// Holds the position of a left press that hit a line, and the pick it produced, until the
    /// matching release.
    /// </summary>
    private CompassScreenPoint? _pressed; private CompassLinePick? _selection;
    private readonly Action<EndpointDragUpdate>? _adjustEndpoint;
    /// <summary>
    /// _drag is non-null only during an endpoint drag; _dragPressed is its press point and
    /// _dragLength the newest length not yet sent.
    /// </summary>
    private EndpointDragSnapshot? _drag;
    private CompassScreenPoint _dragPressed;
    private double? _dragLength;
    private readonly DispatcherTimer _dragTimer = new() { Interval = TimeSpan.FromMilliseconds(70) };
    private int _gesture;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int id, MouseProc callback, IntPtr module, uint thread);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExA", SetLastError = true)]
    private static extern IntPtr SetKeyboardHookEx(int id, KeyboardProc callback, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    [DllImport("user32.dll")]
    private static extern IntPtr SetCapture(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr GetCapture();
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    public CompassClickSnapshot? Snapshot { get; set; }
    public EndpointDragSnapshot? Endpoint { get; set; }

    public CompassMouseInput(IntPtr owner, Func<bool> canSelect, Action<CompassLinePick> select)
        : this(owner, canSelect, select, null) { }

    public CompassMouseInput(IntPtr owner, Func<bool> canSelect, Action<CompassLinePick> select,
        Action<EndpointDragUpdate>? adjustEndpoint)
    {
        // Flag 2 asks GetAncestor for the root window; clicks are later matched against it so only
        // the owner's window takes part.
        _root = GetAncestor(owner, 2); _canSelect = canSelect; _select = select; _adjustEndpoint = adjustEndpoint;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _dragTimer.Tick += OnDragTick; _callback = OnMouse; _keyboardCallback = OnKeyboard;
        // Both hooks are bound to the current thread only. If the keyboard hook fails, the mouse
        // hook is removed before throwing, so no hook is left installed.
        _hook = SetWindowsHookEx(WhMouse, _callback, IntPtr.Zero, GetCurrentThreadId());
        if (_hook == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not enable compass line clicks.");
        _keyboardHook = SetKeyboardHookEx(WhKeyboard, _keyboardCallback, IntPtr.Zero, GetCurrentThreadId());
        if (_keyboardHook == IntPtr.Zero)
        {
            int error = Marshal.GetLastWin32Error();
            UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero;
            throw new Win32Exception(error, "Could not enable endpoint drag cancellation.");
        }
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // Only code 0 is handled; any other code is passed on untouched.
        if (code != 0) return CallNextHookEx(_hook, code, message, data);
        try
        {
            MouseData info = Marshal.PtrToStructure<MouseData>(data);
            CompassScreenPoint point = new(info.Position.X, info.Position.Y);
            int kind = message.ToInt32();
            // If capture moves to another window, the drag ends as a cancel, which restores the
            // starting length.
            if (_drag is not null && GetCapture() != _captureWindow)
                FinishDrag(EndpointDragPhase.Cancel, _dragPressed, _canSelect());
            if (_drag is not null && kind is WmMiddleDown or WmWheel or WmHorizontalWheel)
                FinishDrag(EndpointDragPhase.Cancel, _dragPressed, _canSelect());
            // Moves during a drag are swallowed. Each move stores the latest length and starts the
            // 70 ms timer; if selection is no longer allowed, the drag is cancelled without
            // notifying.
            if (_drag is not null && kind == WmMouseMove)
            {
                if (!_canSelect()) FinishDrag(EndpointDragPhase.Cancel, point, false);
                else { _dragLength = _drag.LengthAt(point, _dragPressed); _dragTimer.Start(); }
                return new IntPtr(1);
            }
            if (_drag is not null && kind == WmLeftUp)
            {
                FinishDrag(EndpointDragPhase.Commit, point, _canSelect());
                return new IntPtr(1);
            }
            // Wheel and middle-button input clears the snapshot, so no click is picked until the
            // owner sets a new one.
            if (kind is WmWheel or WmHorizontalWheel or WmMiddleDown) Snapshot = null;
            if (kind == WmLeftDown || kind == WmLeftDoubleClick)
            {
                _pressed = null; _selection = null;
                // Bit 0x8000 of GetKeyState marks a held key. A press with Shift, Ctrl or Alt held
                // goes to the window untouched and clears the snapshot.
                if ((GetKeyState(Shift) & 0x8000) != 0 || (GetKeyState(Ctrl) & 0x8000) != 0 ||
                    (GetKeyState(Alt) & 0x8000) != 0) { Snapshot = null; return CallNextHookEx(_hook, code, message, data); }
                if (_canSelect() && _adjustEndpoint is not null && GetAncestor(info.Window, 2) == _root)
                {
                    // A drag starts only when the press is inside the view and on the endpoint. It
                    // takes mouse capture so that moves and the release keep arriving at this
                    // window.
                    if (Snapshot?.InView(point) == true && Endpoint is { } endpoint && endpoint.Contains(point))
                    {
                        _drag = endpoint; _dragPressed = point; _dragLength = null;
                        _gesture++; _captureWindow = info.Window; SetCapture(_captureWindow);
                        return new IntPtr(1);
                    }
                }
                if (_canSelect() && GetAncestor(info.Window, 2) == _root &&
                    Snapshot?.Pick(point) is { } selected)
                {
                    // Returning 1 keeps the press from the window; the pick waits for the release.
                    _pressed = point; _selection = selected;
                    return new IntPtr(1);
                }
            }
            if (kind == WmLeftUp && _pressed is { } start)
            {
                CompassLinePick? selected = _selection; _pressed = null; _selection = null;
                // 16 is 4 squared: a release 3 right and 2 down (9 + 4 = 13) selects, but 3 and 3
                // (18) does not. The release is swallowed either way.
                if (_canSelect() && GetAncestor(info.Window, 2) == _root && selected is not null &&
                    Math.Pow(point.X - start.X, 2) + Math.Pow(point.Y - start.Y, 2) <= 16)
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    { if (_hook != IntPtr.Zero && _canSelect()) _select(selected.Value); });
                return new IntPtr(1);
            }
        }
        catch (Exception ex){ Log.Write($"Compass mouse input: {ex}"); }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>
    /// When the timer fires, sends the newest stored length as a Move update, then stops the timer
    /// until the next move.
    /// </summary>
    private void OnDragTick(object? sender, EventArgs args)
    {
        _dragTimer.Stop();
        if (_drag is not null && _dragLength is { } length && _canSelect())
            _adjustEndpoint?.Invoke(new EndpointDragUpdate(length, EndpointDragPhase.Move));
        _dragLength = null;
    }

    private IntPtr OnKeyboard(int code, IntPtr key, IntPtr flags)
    {
        try
        {
            // 27 is the Escape key. Bit 31 of the flags is clear on a key press, so only the
            // press, not the release, cancels the drag and is swallowed.
            if (code == 0 && _drag is not null && key.ToInt32() == 27 &&
                (flags.ToInt64() & (1L << 31)) == 0)
            {
                FinishDrag(EndpointDragPhase.Cancel, _dragPressed, _canSelect());
                return new IntPtr(1);
            }
        }
        catch (Exception ex) { Log.Write($"Endpoint drag cancellation: {ex}"); }
        return CallNextHookEx(_keyboardHook, code, key, flags);
    }

    /// <summary>
    /// Ends a drag: Cancel reports the initial length and Commit reports the length at the given
    /// point. State is cleared and capture released before the callback is queued; with notify
    /// false the drag ends silently.
    /// </summary>
    private void FinishDrag(EndpointDragPhase phase, CompassScreenPoint point, bool notify)
    {
        EndpointDragSnapshot? drag = _drag;
        if (drag is null) return;
        double length = phase == EndpointDragPhase.Cancel
            ? drag.InitialLength : drag.LengthAt(point, _dragPressed);
        _drag = null; _dragLength = null; _dragTimer.Stop();
        if (_captureWindow != IntPtr.Zero && GetCapture() == _captureWindow) ReleaseCapture();
        _captureWindow = IntPtr.Zero;
        // The queued update runs only if no newer drag has started, which is checked by comparing
        // gesture numbers.
        int gesture = _gesture;
        if (notify)
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (_hook != IntPtr.Zero && gesture == _gesture && _canSelect())
                    _adjustEndpoint?.Invoke(new EndpointDragUpdate(length, phase));
            });
    }

    /// <summary>
    /// Cancels an active drag without notifying, then removes both hooks. Callbacks already queued
    /// check _hook and do nothing after this.
    /// </summary>
    public void Dispose()
    {
        if (_drag is not null) FinishDrag(EndpointDragPhase.Cancel, _dragPressed, false);
        _dragTimer.Stop(); _dragTimer.Tick -= OnDragTick; Snapshot = null; Endpoint = null;
        _pressed = null; _selection = null;
        if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        if (_keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(_keyboardHook); _keyboardHook = IntPtr.Zero; }
    }

    private delegate IntPtr KeyboardProc(int code, IntPtr key, IntPtr flags);

    private delegate IntPtr MouseProc(int code, IntPtr message, IntPtr data);

    private struct MouseData
    {
        public NativePoint Position;
        public IntPtr Window;
        public uint HitTest;
        public UIntPtr ExtraInfo;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
