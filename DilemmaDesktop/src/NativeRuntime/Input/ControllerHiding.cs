using Nefarius.Drivers.HidHide;

namespace DilemmaDesktop.NativeRuntime.Input;

/// <summary>
/// Hides the devices on HidHide's blocked list from every other program while the runtime runs, so
/// the game sees only the output pad; this program is put on HidHide's allow list so it still reads
/// the physical pad. Dispose puts the previous hiding state back.
/// </summary>
internal sealed class ControllerHiding : IDisposable
{
    private readonly HidHideControlService _service;
    private readonly bool _wasActive;

    private ControllerHiding(HidHideControlService service, bool wasActive)
    {
        _service = service;
        _wasActive = wasActive;
    }

    /// <summary>
    /// Null when HidHide is missing or refuses; the runtime then runs without hiding.
    /// </summary>
    public static ControllerHiding? Engage(Action<string> log)
    {
        try
        {
            var service = new HidHideControlService();
            if (!service.IsInstalled || !service.IsOperational)
            {
                log("Controller hiding skipped: HidHide is not installed.");
                return null;
            }
            var exe = Environment.ProcessPath;
            if (exe is not null && !service.ApplicationPaths.Contains(exe, StringComparer.OrdinalIgnoreCase))
                service.AddApplicationPath(exe);
            var hiding = new ControllerHiding(service, service.IsActive);
            service.IsActive = true;
            log("Controller hiding on.");
            return hiding;
        }
        catch (Exception ex)
        {
            log("Controller hiding skipped: " + ex.Message);
            return null;
        }
    }

    public void Dispose()
    {
        try
        {
            _service.IsActive = _wasActive;
        }
        catch
        {
            // The driver may be gone by now; nothing is left to restore.
        }
    }
}
