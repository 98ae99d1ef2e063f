/*
 * The two colour themes the app can be set to.
 */
namespace Telnotor.Common.enums;

public enum AppTheme { Light, Dark }
