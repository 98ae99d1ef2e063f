namespace GarvaRio.Core.ViewModels;

public enum DialogType
{
    /// <summary>
    /// Info is member zero, so default(DialogType) is an information dialog.
    /// </summary>
    Info,
    Error,
    Question,
    Input,
    /// <summary>A caution before or after a step that cannot be undone: OK, with Cancel beside it.</summary>
    Warning,
    /// <summary>A finished step: OK only.</summary>
    Success
}
