/*
 * Creates the COM system device enumerator, asks it for a moniker enumerator over one device
 * category, and walks the monikers in order. A device's index is its position in that walk. Its
 * name is the FriendlyName from its property bag, or a numbered fallback.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DilemmaDesktop.Models;

namespace DilemmaDesktop.Services;

/// <summary>
/// Video capture devices in DirectShow's enumeration order, which is the index order that
/// OpenCV's VideoCapture opens them in. Empty off Windows.
/// </summary>
public static class DirectShowDeviceEnumerator
{
    /// <summary>
    /// Used as a CLSID to create the object that is cast to ICreateDevEnum.
    /// </summary>
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");

    public static List<CaptureDevice> Enumerate()
    {
        var devices = new List<CaptureDevice>();
        if (!OperatingSystem.IsWindows())
        {
            return devices;
        }

        var enumerator = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum)!)!;
        var category = VideoInputDeviceCategory;
        // S_FALSE (1) with no enumerator means the category is empty.
        if (enumerator.CreateClassEnumerator(ref category, out var monikers, 0) != 0 || monikers is null)
        {
            return devices;
        }

        var one = new IMoniker[1];
        // Next returns 0 while it fetches a moniker; S_FALSE or an error ends the loop.
        while (monikers.Next(1, one, IntPtr.Zero) == 0)
        {
            var name = $"Video device {devices.Count}";
            // A failed bind or read throws COMException and keeps the fallback name, e.g. 'Video
            // device 2' for the third device. The device is still added, which keeps indices in
            // enumeration order.
            try
            {
                var bagId = typeof(IPropertyBag).GUID;
                one[0].BindToStorage(null!, null, ref bagId, out var bagObject);
                if (((IPropertyBag)bagObject).Read("FriendlyName", out var value, IntPtr.Zero) == 0 && value is string friendly)
                {
                    name = friendly;
                }
            }
            catch (COMException)
            {
            }
            devices.Add(new CaptureDevice(devices.Count, name));
            Marshal.ReleaseComObject(one[0]);
        }
        return devices;
    }

    /// <summary>
    /// Methods map to vtable slots after IUnknown's in declaration order. PreserveSig returns the
    /// HRESULT instead of throwing.
    /// </summary>
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid type, out IEnumMoniker? enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object? value, IntPtr errorLog);
    }
}
