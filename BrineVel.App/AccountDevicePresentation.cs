using BrineVel.Auth;

namespace BrineVel.App;

/// <summary>One row of the account view's device list.</summary>
internal sealed record AccountDevicePresentation(ProductDevice Device, bool IsCurrent, string Name, string ShortId)
{
    /// <summary>The current device is the one whose id equals the profile's, compared ordinally.</summary>
    public static AccountDevicePresentation[] Create(IEnumerable<ProductDevice> devices, string? currentDeviceId)
        => devices.Select(device =>
        {
            var current = string.Equals(device.DeviceId, currentDeviceId, StringComparison.Ordinal);
            var name = string.IsNullOrWhiteSpace(device.DisplayName) ? "未命名设备" : device.DisplayName.Trim();
            var shortId = device.DeviceId.Length > 8 ? device.DeviceId[..8] : device.DeviceId;
            return new AccountDevicePresentation(device, current, current ? name + "（本机）" : name, "ID " + shortId);
        }).ToArray();
}
