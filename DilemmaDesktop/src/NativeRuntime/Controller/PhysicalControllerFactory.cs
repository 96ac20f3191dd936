/*
 * Opens a physical game controller and polls it as PadButton flags, stick values in -1..1 and
 * trigger values in 0..1, with a 0.04 deadzone on sticks. Open returns a
 * ReconnectingPhysicalController, which keeps one backend under a lock, drops it when a read
 * throws InvalidOperationException, and reopens through OpenOnce no more than once per quarter
 * second. OpenOnce tries XInput first when the preferred name mentions xbox, then SDL matched by
 * name, then XInput as a fallback. Both backends signal a lost device by throwing
 * InvalidOperationException from Read.
 */
namespace DilemmaDesktop.NativeRuntime.Controller;

using System.Diagnostics;
using System.Runtime.InteropServices;

public static class PhysicalControllerFactory
{
    /// <summary>
    /// Construction opens a device at once, so this throws when none is found instead of returning
    /// a disconnected wrapper.
    /// </summary>
    public static IPhysicalController Open(string preferredName, Action<string>? log = null)
        => new ReconnectingPhysicalController(preferredName, log);

    /// <summary>
    /// Null becomes empty, and only DllNotFoundException from SDL is absorbed, so SDL init or open
    /// failures propagate. For example, "Xbox Wireless" probes XInput, then SDL when no XInput pad
    /// answers, then XInput again, while "DualSense" goes straight to SDL, then XInput. It never
    /// returns null.
    /// </summary>
    internal static IPhysicalController OpenOnce(string preferredName, Action<string>? log = null)
    {
        preferredName = (preferredName ?? string.Empty).Trim();
        if (preferredName.Contains("xbox", StringComparison.OrdinalIgnoreCase))
        {
            var xbox = XInputPhysicalController.TryOpenFirst();
            if (xbox is not null)
                return xbox;
        }

        try
        {
            var sdl = SdlPhysicalController.TryOpen(preferredName);
            if (sdl is not null)
                return sdl;
        }
        catch (DllNotFoundException ex)
        {
            log?.Invoke("SDL controller backend unavailable: " + ex.Message);
        }

        // Reached when SDL found nothing or its library is missing; XInput returns null off
        // Windows.
        var fallback = XInputPhysicalController.TryOpenFirst();
        if (fallback is not null)
            return fallback;

        throw new InvalidOperationException("No physical controller was found. Connect the controller to the PC before launching Dilemma.");
    }
}

/// <summary>
/// Wrapper whose Name and IsXbox stay answerable while disconnected and whose Read reopens the
/// device on demand. All public members lock _gate, though Dispose checks _disposed before locking.
/// </summary>
public sealed class ReconnectingPhysicalController : IPhysicalController
{
    private readonly string _preferredName;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private IPhysicalController? _inner;
    /// <summary>
    /// Identity of the last opened device, used by Name and IsXbox while _inner is null.
    /// </summary>
    private string _lastName = "Controller";
    private bool _lastXbox;
    /// <summary>
    /// Stopwatch timestamp before which Read fails without probing; zero means try at once.
    /// </summary>
    private long _nextRetryTicks;
    private bool _disposed;

    public ReconnectingPhysicalController(string preferredName, Action<string>? log)
    {
        _preferredName = (preferredName ?? string.Empty).Trim();
        _log = log;
        Restart();
    }

    public string Name
    {
        get
        {
            lock (_gate)
                return _inner?.Name ?? _lastName;
        }
    }

    public bool IsXbox
    {
        get
        {
            lock (_gate)
                return _inner?.IsXbox ?? _lastXbox;
        }
    }

    public bool IsConnected
    {
        get
        {
            lock (_gate)
                return _inner?.IsConnected == true;
        }
    }

    /// <summary>
    /// Returns the inner state when the read succeeds. An InvalidOperationException drops the
    /// device and falls through to an immediate reopen, while any other exception propagates and
    /// the device is kept. Without a device it throws until the retry time passes, then probes
    /// once.
    /// </summary>
    public ControllerState Read()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_inner is not null)
            {
                try
                {
                    return _inner.Read();
                }
                catch (InvalidOperationException ex)
                {
                    _log?.Invoke("Controller disconnected; waiting for reconnect: " + ex.Message);
                    RememberAndDisposeInner();
                    _nextRetryTicks = 0;
                }
            }

            var now = Stopwatch.GetTimestamp();
            if (now < _nextRetryTicks)
                throw new InvalidOperationException("Controller is disconnected; reconnect pending.");
            // The next-retry time is set before probing so that a failing OpenOnce also throttles;
            // with a Frequency of 10,000,000 this adds 2,500,000 ticks, which is 250 ms.
            _nextRetryTicks = now + (long)(0.25 * Stopwatch.Frequency);
            TryOpenInner();
            if (_inner is null)
                throw new InvalidOperationException("Controller is disconnected; waiting for it to reconnect.");
            _log?.Invoke("Controller reconnected: " + _inner.Name);
            // Reads the fresh device in the same call so a successful reconnect returns a state
            // rather than throwing.
            return _inner.Read();
        }
    }

    /// <summary>
    /// Drops the current device even if it works, clears the throttle and reopens; OpenOnce
    /// failures propagate and leave _inner null.
    /// </summary>
    public void Restart()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RememberAndDisposeInner();
            _nextRetryTicks = 0;
            TryOpenInner();
            if (_inner is null)
                throw new InvalidOperationException("No physical controller was found while restarting controller input.");
            _log?.Invoke("Controller input restarted: " + _inner.Name);
        }
    }

    /// <summary>
    /// On failure _inner is cleared and the exception rethrown, so callers see OpenOnce's error.
    /// </summary>
    private void TryOpenInner()
    {
        try
        {
            _inner = PhysicalControllerFactory.OpenOnce(_preferredName, _log);
            _lastName = _inner.Name;
            _lastXbox = _inner.IsXbox;
        }
        catch
        {
            _inner = null;
            throw;
        }
    }

    /// <summary>
    /// Caches the identity, then disposes; both steps swallow errors so a broken device cannot stop
    /// the reset, and _inner ends null.
    /// </summary>
    private void RememberAndDisposeInner()
    {
        if (_inner is null)
            return;
        try
        {
            _lastName = _inner.Name;
            _lastXbox = _inner.IsXbox;
        }
        catch
        {
        }

        try
        {
            _inner.Dispose();
        }
        catch
        {
        }

        _inner = null;
    }

    /// <summary>
    /// Repeat calls return early. Afterwards Read and Restart throw ObjectDisposedException, while
    /// Name and IsXbox report the cached identity.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        lock (_gate)
        {
            _disposed = true;
            RememberAndDisposeInner();
        }
    }
}

/// <summary>
/// Polls one of the four XInput user slots; Windows only.
/// </summary>
public sealed class XInputPhysicalController : IPhysicalController
{
    private readonly uint _userIndex;
    /// <summary>
    /// Reused buffer filled by each XInputGetState call.
    /// </summary>
    private XInputState _state;
    private bool _disposed;

    /// <summary>
    /// Starts true and is updated only by Read.
    /// </summary>
    public bool IsConnected { get; private set; } = true;

    /// <summary>
    /// Re-queries the slot so that a pad lost between probing and construction fails here.
    /// </summary>
    private XInputPhysicalController(uint userIndex)
    {
        _userIndex = userIndex;
        _state = default;
        var status = Native.XInputGetState(userIndex, ref _state);
        if (status != 0)
            throw new InvalidOperationException($"Xbox controller disconnected from XInput slot {userIndex}.");
    }

    /// <summary>
    /// Returns the first slot from 0 to 3 that answers 0 (success). It returns null when none does,
    /// off Windows, or when the DLL or entry point is missing.
    /// </summary>
    public static XInputPhysicalController? TryOpenFirst()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        for (uint i = 0; i < 4; i++)
        {
            try
            {
                var state = new XInputState();
                if (Native.XInputGetState(i, ref state) == 0)
                    return new XInputPhysicalController(i);
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
        return null;
    }

    public string Name => $"Xbox Controller (XInput slot {_userIndex})";
    public bool IsXbox => true;

    /// <summary>
    /// A nonzero status marks the device disconnected and throws, which
    /// ReconnectingPhysicalController treats as a cue to reopen.
    /// </summary>
    public ControllerState Read()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var status = Native.XInputGetState(_userIndex, ref _state);
        IsConnected = status == 0;
        if (!IsConnected)
            throw new InvalidOperationException($"Xbox controller disconnected from XInput slot {_userIndex}.");
        var gamepad = _state.Gamepad;
        var buttons = PadButton.None;
        // Maps XInput button bits onto PadButton; bits not listed here are ignored.
        Add(ref buttons, gamepad.Buttons, 0x0001, PadButton.DpadUp);
        Add(ref buttons, gamepad.Buttons, 0x0002, PadButton.DpadDown);
        Add(ref buttons, gamepad.Buttons, 0x0004, PadButton.DpadLeft);
        Add(ref buttons, gamepad.Buttons, 0x0008, PadButton.DpadRight);
        Add(ref buttons, gamepad.Buttons, 0x0010, PadButton.Options);
        Add(ref buttons, gamepad.Buttons, 0x0020, PadButton.Share);
        Add(ref buttons, gamepad.Buttons, 0x0040, PadButton.L3);
        Add(ref buttons, gamepad.Buttons, 0x0080, PadButton.R3);
        Add(ref buttons, gamepad.Buttons, 0x0100, PadButton.L1);
        Add(ref buttons, gamepad.Buttons, 0x0200, PadButton.R1);
        // Face buttons carry PlayStation names: 0x1000 becomes Cross, 0x8000 Triangle.
        Add(ref buttons, gamepad.Buttons, 0x1000, PadButton.Cross);
        Add(ref buttons, gamepad.Buttons, 0x2000, PadButton.Circle);
        Add(ref buttons, gamepad.Buttons, 0x4000, PadButton.Square);
        Add(ref buttons, gamepad.Buttons, 0x8000, PadButton.Triangle);
        // Triggers are bytes, so 255 gives 1.0 and 128 gives about 0.502; sticks are passed
        // unflipped.
        return new ControllerState(
            buttons,
            Deadzone(Signed(gamepad.ThumbLX)),
            Deadzone(Signed(gamepad.ThumbLY)),
            Deadzone(Signed(gamepad.ThumbRX)),
            Deadzone(Signed(gamepad.ThumbRY)),
            gamepad.LeftTrigger / 255f,
            gamepad.RightTrigger / 255f
        );
    }

    private static void Add(ref PadButton output, ushort raw, ushort mask, PadButton button)
    {
        if ((raw & mask) != 0)
            output |= button;
    }

    /// <summary>
    /// Negative values divide by 32768 and positive ones by 32767 so both extremes reach exactly -1
    /// and 1: -32768 gives -1, and 16384 gives about 0.5.
    /// </summary>
    private static float Signed(short v) => Math.Clamp(v / (v < 0 ? 32768f : 32767f), -1f, 1f);
    /// <summary>
    /// Magnitudes below 0.04 become 0: raw 1000 gives 0.0305 and is zeroed, while raw 1500 gives
    /// 0.0458 and is kept.
    /// </summary>
    private static float Deadzone(float v) => MathF.Abs(v) < 0.04f ? 0 : v;
    /// <summary>
    /// Only sets the flag; XInput is addressed by slot index and holds no handle to release.
    /// </summary>
    public void Dispose() => _disposed = true;

    /// <summary>
    /// Sequential layout mirrors the XINPUT_GAMEPAD field order, which XInputGetState fills by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    private static class Native
    {
        /// <summary>
        /// Returns 0 on success and a nonzero error code otherwise.
        /// </summary>
        [DllImport("xinput1_4.dll")]
        public static extern uint XInputGetState(uint dwUserIndex, ref XInputState pState);
    }
}

/// <summary>
/// Polls one SDL2 game controller chosen by name.
/// </summary>
public sealed class SdlPhysicalController : IPhysicalController
{
    /// <summary>
    /// Open SDL handle, zeroed by Dispose, after which Name falls back to a placeholder.
    /// </summary>
    private nint _controller;
    private readonly int _joystickIndex;
    private bool _disposed;

    private SdlPhysicalController(nint controller, int joystickIndex)
    {
        _controller = controller;
        _joystickIndex = joystickIndex;
    }

    /// <summary>
    /// Initializes SDL controller input, then picks a device. An exact case-insensitive name match
    /// wins at once; otherwise the first partial match in either direction is used, and failing
    /// that the first game controller. For example, preferred "DualSense" with "Xbox Controller" at
    /// 0 and "DualSense Wireless Controller" at 1 selects 1. Returns null when no game controller
    /// exists, and throws when SDL fails to initialize or open.
    /// </summary>
    public static SdlPhysicalController? TryOpen(string preferredName)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        // Lets SDL deliver controller input while the application window lacks focus.
        Native.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        if (Native.SDL_InitSubSystem(Native.SDL_INIT_GAMECONTROLLER) != 0)
            throw new InvalidOperationException("SDL could not initialize controller input: " + Error());
        preferredName = (preferredName ?? string.Empty).Trim();
        var count = Native.SDL_NumJoysticks();
        var firstController = -1;
        var preferredController = -1;
        for (var i = 0; i < count; i++)
        {
            // Skips joysticks that SDL has no game-controller mapping for.
            if (Native.SDL_IsGameController(i) == 0)
                continue;
            var name = PtrToUtf8(Native.SDL_GameControllerNameForIndex(i));
            if (firstController < 0)
                firstController = i;
            if (preferredName.Length > 0)
            {
                if (string.Equals(name, preferredName, StringComparison.OrdinalIgnoreCase))
                {
                    firstController = i;
                    preferredController = i;
                    break;
                }
                if (preferredController < 0 && (name.Contains(preferredName, StringComparison.OrdinalIgnoreCase) || preferredName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    preferredController = i;
            }
        }
        // With an empty preferred name the first game controller is used.
        var selected = preferredName.Length > 0 && preferredController >= 0 ? preferredController : firstController;
        if (selected < 0)
            return null;
        var controller = Native.SDL_GameControllerOpen(selected);
        if (controller == nint.Zero)
            throw new InvalidOperationException("SDL could not open controller: " + Error());
        return new SdlPhysicalController(controller, selected);
    }

    public string Name
    {
        get
        {
            if (_controller != nint.Zero)
                return PtrToUtf8(Native.SDL_GameControllerName(_controller));
            return "SDL Controller";
        }
    }

    public bool IsXbox => Name.Contains("xbox", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Asks SDL whether the device is still attached; false once disposed.
    /// </summary>
    public bool IsConnected => !_disposed && _controller != nint.Zero && Native.SDL_GameControllerGetAttached(_controller) != 0;

    public ControllerState Read()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Refreshes SDL's controller state before it is polled.
        Native.SDL_GameControllerUpdate();
        if (!IsConnected)
            throw new InvalidOperationException("Controller disconnected: " + Name + ".");
        var buttons = PadButton.None;
        // Indices are SDL game-controller button numbers, 0 to 14 plus 20 for the touchpad; 15 to
        // 19 are not read.
        Add(ref buttons, 0, PadButton.Cross);
        Add(ref buttons, 1, PadButton.Circle);
        Add(ref buttons, 2, PadButton.Square);
        Add(ref buttons, 3, PadButton.Triangle);
        Add(ref buttons, 4, PadButton.Share);
        Add(ref buttons, 5, PadButton.Guide);
        Add(ref buttons, 6, PadButton.Options);
        Add(ref buttons, 7, PadButton.L3);
        Add(ref buttons, 8, PadButton.R3);
        Add(ref buttons, 9, PadButton.L1);
        Add(ref buttons, 10, PadButton.R1);
        Add(ref buttons, 11, PadButton.DpadUp);
        Add(ref buttons, 12, PadButton.DpadDown);
        Add(ref buttons, 13, PadButton.DpadLeft);
        Add(ref buttons, 14, PadButton.DpadRight);
        Add(ref buttons, 20, PadButton.Touchpad);

        // SDL reports up as negative on the Y axes, so they are negated to match XInput, where up
        // is positive; axes 4 and 5 are the triggers.
        return new ControllerState(
            buttons,
            Deadzone(Axis(0)),
            Deadzone(-Axis(1)),
            Deadzone(Axis(2)),
            Deadzone(-Axis(3)),
            Trigger(4),
            Trigger(5)
        );
    }

    private void Add(ref PadButton output, int index, PadButton button)
    {
        if (Native.SDL_GameControllerGetButton(_controller, index) != 0)
            output |= button;
    }

    private float Axis(int index)
    {
        var raw = Native.SDL_GameControllerGetAxis(_controller, index);
        return Math.Clamp(raw / (raw < 0 ? 32768f : 32767f), -1f, 1f);
    }

    /// <summary>
    /// Triggers normally report 0 to 32767 and are scaled directly, so 16384 gives 0.5. A negative
    /// reading is mapped over the full range instead: -32768 gives 0 and -1 gives about 0.5.
    /// </summary>
    private float Trigger(int index)
    {
        var raw = Native.SDL_GameControllerGetAxis(_controller, index);
        if (raw >= 0)
            return Math.Clamp(raw / 32767f, 0f, 1f);
        return Math.Clamp((raw + 32768f) / 65535f, 0f, 1f);
    }

    private static float Deadzone(float value) => MathF.Abs(value) < 0.04f ? 0 : value;
    private static string Error() => PtrToUtf8(Native.SDL_GetError());
    private static string PtrToUtf8(nint ptr) => ptr == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(ptr) ?? string.Empty;

    /// <summary>
    /// Idempotent; closes the handle once and zeroes it so later calls to Name avoid it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_controller != nint.Zero)
            Native.SDL_GameControllerClose(_controller);
        _controller = nint.Zero;
    }

    private static class Native
    {
        public const uint SDL_INIT_GAMECONTROLLER = 0x00002000;
        /// <summary>
        /// LPUTF8Str marshals both strings as UTF-8 for SDL.
        /// </summary>
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_InitSubSystem(uint flags);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_NumJoysticks();
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_IsGameController(int joystick_index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GameControllerNameForIndex(int joystick_index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GameControllerOpen(int joystick_index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GameControllerName(nint gamecontroller);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_GameControllerGetAttached(nint gamecontroller);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_GameControllerUpdate();
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte SDL_GameControllerGetButton(nint gamecontroller, int button);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern short SDL_GameControllerGetAxis(nint gamecontroller, int axis);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_GameControllerClose(nint gamecontroller);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GetError();
    }
}
