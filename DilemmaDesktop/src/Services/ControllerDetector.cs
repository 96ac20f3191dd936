/*
 * Lists connected game controller names on a background thread. On Windows it asks SDL2 for every
 * joystick index that is a game controller; if SDL2.dll cannot be loaded or its init fails, it
 * probes the four XInput slots instead. Off Windows the list is empty.
 */
using System.Runtime.InteropServices;

namespace DilemmaDesktop.Services;

/// <summary>
/// Names of the connected game controllers, as the runtime's SDL backend names them (so a chosen
/// name opens the same pad); XInput slots when SDL is not beside the program.
/// </summary>
public static class ControllerDetector
{
    public static Task<IReadOnlyList<string>> DetectAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            return names;
        }

        try
        {
            // 0 means success; the SDL list is then returned even when it is empty, and XInput is
            // not tried.
            if (Native.SDL_InitSubSystem(Native.SDL_INIT_GAMECONTROLLER) == 0)
            {
                for (var i = 0; i < Native.SDL_NumJoysticks(); i++)
                {
                    if (Native.SDL_IsGameController(i) != 0)
                    {
                        // A null name pointer gives the generic label.
                        names.Add(Marshal.PtrToStringUTF8(Native.SDL_GameControllerNameForIndex(i)) ?? "Game Controller");
                    }
                }
                return names;
            }
        }
        catch (DllNotFoundException)
        {
        }

        for (uint slot = 0; slot < 4; slot++)
        {
            var state = new byte[16];
            // Returns 0 only for a slot with a connected controller, and fills the 16-byte state
            // buffer.
            if (Native.XInputGetState(slot, state) == 0)
            {
                names.Add($"Xbox Controller (XInput slot {slot})");
            }
        }
        return names;
    });

    /// <summary>
    /// DllImport binds on the first call, so a missing SDL2.dll surfaces as DllNotFoundException
    /// inside the try above.
    /// </summary>
    private static class Native
    {
        public const uint SDL_INIT_GAMECONTROLLER = 0x00002000;
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_InitSubSystem(uint flags);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_NumJoysticks();
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_IsGameController(int joystick_index);
        [DllImport("SDL2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GameControllerNameForIndex(int joystick_index);
        [DllImport("xinput1_4.dll")]
        public static extern uint XInputGetState(uint dwUserIndex, byte[] pState);
    }
}
