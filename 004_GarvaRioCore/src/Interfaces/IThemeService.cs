using GarvaRio.Core.Data;
using Telnotor.Common.enums;

namespace GarvaRio.Core.Interfaces;

/// <summary>
/// Sets and reports the app theme, using AppTheme from Telnotor.Common.enums.
/// </summary>
public interface IThemeService
{
    void ApplyTheme(AppTheme theme);
    AppTheme GetCurrentTheme();
}
