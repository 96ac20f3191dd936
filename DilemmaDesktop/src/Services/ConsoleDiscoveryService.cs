/*
 * Holds the data shown for one console and one account in lists, and both types return their
 * display name from ToString. The console record can also tell whether a given account id is
 * registered on it.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace DilemmaDesktop.Services;

public sealed class RemotePlayConsoleInfo
{
    public string HostId { get; set; } = string.Empty;
    public string Name { get; set; } = "PlayStation 5";
    public string IpAddress { get; set; } = string.Empty;
    public string State { get; set; } = "Unknown";
    public string DeviceProtocolVersion { get; set; } = string.Empty;
    public int RequestPort { get; set; }
    public DateTime LastSeenUtc { get; set; } = DateTime.MinValue;
    public bool Registered { get; set; }
    public bool IsPlayStation5 { get; set; } = true;
    public string RegisteredAccountId { get; set; } = string.Empty;
    public List<string> RegisteredAccountIds { get; set; } = [];

    /// <summary>
    /// Checks both the RegisteredAccountIds list and the single RegisteredAccountId field, ignoring
    /// case. A blank or null query never matches, so an empty stored id cannot match an empty
    /// query.
    /// </summary>
    public bool IsRegisteredFor(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        return RegisteredAccountIds.Any(id => string.Equals(id, accountId, StringComparison.OrdinalIgnoreCase))
            || string.Equals(RegisteredAccountId, accountId, StringComparison.OrdinalIgnoreCase);
    }

    public string DisplayName
    {
        get
        {
            // Example: with Name "PlayStation 5", a blank IpAddress and Registered false, the
            // result is "PlayStation 5 (offline) • Not registered".
            var address = string.IsNullOrWhiteSpace(IpAddress) ? "offline" : IpAddress;
            var registration = Registered ? string.Empty : " • Not registered";
            return $"{Name} ({address}){registration}";
        }
    }

    public override string ToString() => DisplayName;
}

public sealed class RemotePlayAccountInfo
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = "PlayStation Account";
    public string PsnAccountId { get; set; } = string.Empty;
    public override string ToString() => DisplayName;
}
