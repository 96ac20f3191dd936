using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DilemmaDesktop.Services;

/// <summary>
/// The Windows colour dialog (comdlg32 ChooseColor), opened on the given window with the current
/// colour selected.
/// </summary>
public static class NativeColorPicker
{
    private const int CC_RGBINIT = 0x1;
    private const int CC_FULLOPEN = 0x2;

    // The dialog's 16 custom colours, kept for the next call while the program runs.
    private static readonly int[] CustomColors = Enumerable.Repeat(0xFFFFFF, 16).ToArray();

    [StructLayout(LayoutKind.Sequential)]
    private struct ChooseColorInfo
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public int rgbResult;
        public IntPtr lpCustColors;
        public int Flags;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
    }

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")]
    private static extern bool ChooseColor(ref ChooseColorInfo info);

    /// <summary>
    /// Returns the picked colour as "#RRGGBB", or null when the dialog is cancelled. A current
    /// value that does not parse starts the dialog on black.
    /// </summary>
    public static string? Pick(Window owner, string? current)
    {
        var start = System.Windows.Media.Colors.Black;
        try
        {
            if (System.Windows.Media.ColorConverter.ConvertFromString(current ?? string.Empty) is System.Windows.Media.Color parsed)
            {
                start = parsed;
            }
        }
        catch
        {
            // Not a colour: the dialog starts on black.
        }

        var custom = Marshal.AllocHGlobal(sizeof(int) * CustomColors.Length);
        try
        {
            Marshal.Copy(CustomColors, 0, custom, CustomColors.Length);
            var info = new ChooseColorInfo
            {
                lStructSize = Marshal.SizeOf<ChooseColorInfo>(),
                hwndOwner = new WindowInteropHelper(owner).Handle,
                // COLORREF is 0x00BBGGRR.
                rgbResult = start.R | (start.G << 8) | (start.B << 16),
                lpCustColors = custom,
                Flags = CC_RGBINIT | CC_FULLOPEN
            };
            if (!ChooseColor(ref info))
            {
                return null;
            }

            Marshal.Copy(custom, CustomColors, 0, CustomColors.Length);
            var rgb = info.rgbResult;
            return $"#{rgb & 0xFF:X2}{(rgb >> 8) & 0xFF:X2}{(rgb >> 16) & 0xFF:X2}";
        }
        finally
        {
            Marshal.FreeHGlobal(custom);
        }
    }
}
