using System.Management;

namespace WelmeTor.Services;

/// <summary>
/// The USB devices plugged into this bay (launch monitors, cameras, keypads), for the
/// heartbeat's <c>usb_devices</c> block. Read once at <see cref="Start"/> and again, off the
/// UI thread, after each device-change notification; the block's key changes only when the
/// set of devices does.
/// </summary>
public sealed class UsbDeviceInventoryService
{
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    public sealed record UsbDevice(string Name, string? Manufacturer, string? Class, string DeviceId);

    private readonly object _gate = new();
    private IReadOnlyList<UsbDevice> _devices = [];
    private System.Threading.Timer? _rescan;

    public void Start() => Rescan();

    /// <summary>A device arrived or left: read again once the burst of notifications settles.</summary>
    public void OnDeviceChange()
    {
        lock (_gate)
        {
            _rescan ??= new System.Threading.Timer(_ => Rescan());
            _rescan.Change(Settle, Timeout.InfiniteTimeSpan);
        }
    }

    public (Dictionary<string, object> Block, string Key) BuildBlock()
    {
        IReadOnlyList<UsbDevice> devices;
        lock (_gate) devices = _devices;
        var block = new Dictionary<string, object>
        {
            ["count"] = devices.Count,
            ["devices"] = devices.Select(d => new Dictionary<string, object?>
            {
                ["name"] = d.Name,
                ["manufacturer"] = d.Manufacturer,
                ["class"] = d.Class,
                ["device_id"] = d.DeviceId,
            }).ToList(),
        };
        return (block, string.Join("|", devices.Select(d => d.DeviceId)));
    }

    private void Rescan()
    {
        var devices = new List<UsbDevice>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Manufacturer, PNPClass, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'");
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    var id = item["DeviceID"] as string;
                    if (string.IsNullOrEmpty(id)) continue;
                    devices.Add(new UsbDevice((item["Name"] as string) ?? id, item["Manufacturer"] as string,
                        item["PNPClass"] as string, id));
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("UsbDevices", "USB inventory could not be read: " + ex.Message);
            return;
        }

        devices.Sort((a, b) => string.CompareOrdinal(a.DeviceId, b.DeviceId));
        lock (_gate) _devices = devices;
    }
}
