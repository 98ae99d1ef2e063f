using System.Threading.Tasks;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.Desktop.Services;

/// <summary>Erases what this app stored on the Mac, as the lockout erase does.</summary>
public sealed class MacLocalDataEraser : ILocalDataEraser
{
    /// <summary>Erasing needs no identity authority, so an empty one is passed.</summary>
    public Task EraseAsync() => MacAccessGuard.Create(string.Empty).EraseForLockoutAsync();
}
