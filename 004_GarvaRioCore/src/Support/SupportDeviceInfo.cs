using System.Text;
using Telnotor.Logging;

namespace GarvaRio.Core.Support;

/// <summary>
/// What a report says about this install, set once by the app at start-up. Holds no machine or
/// user name, so it may leave the device.
/// </summary>
public sealed class SupportDeviceInfo
{
    public string Product { get; set; } = "chat";
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>"windows" or "mac".</summary>
    public string Platform { get; set; } = string.Empty;

    public string OsVersion { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;

    /// <summary>The folder the app's logger writes to (<see cref="Services.AppLogger"/>).</summary>
    public string LogFolder { get; set; } = TelnoTorLogging.DefaultDesktopLogFolder("GarvaRio");

    /// <summary>A new ticket with this device's fields filled in.</summary>
    public SupportTicketRequest NewRequest() => new()
    {
        Product = Product,
        AppVersion = AppVersion,
        Platform = Platform,
        OsVersion = OsVersion,
        DeviceModel = DeviceModel,
    };

    /// <summary>The device-info file of a log bundle.</summary>
    public string ToDeviceInfoText(DateTimeOffset at, string? correlationId)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Product:         {Product}");
        sb.AppendLine($"Version:         {AppVersion}");
        sb.AppendLine($"Platform:        {Platform}");
        sb.AppendLine($"OS:              {OsVersion}");
        sb.AppendLine($"Device:          {DeviceModel}");
        sb.AppendLine($"Generated (UTC): {at.UtcDateTime:O}");
        sb.AppendLine($"Log id:          {correlationId ?? "none"}");
        return sb.ToString();
    }
}
