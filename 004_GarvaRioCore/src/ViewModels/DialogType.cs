namespace GarvaRio.Core.ViewModels;

public enum DialogType
{
    /// <summary>
    /// Info is member zero, so default(DialogType) is an information dialog.
    /// </summary>
    Info,
    Error,
    Question,
    Input
}
