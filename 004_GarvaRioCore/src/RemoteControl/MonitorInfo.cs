namespace GarvaRio.Core.RemoteControl;

// A monitor as the sender sees it: its index, its bounds and, where the
// platform exposes one, its device name.
public sealed record MonitorInfo(int DeviceIndex, int X, int Y, int Width, int Height, string DeviceName = null);
