using System.Collections;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Telnotor.Common.Models;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Security;
using GarvaRio.Core.Theming;
using GarvaRio.Desktop.Views;
using Telnotor.Common.enums;
using GarvaRio.Core.Services;

namespace GarvaRio.Desktop.Services;

/// Runs ViewModel work on the Avalonia UI thread.
public sealed class AvaloniaDispatcherService : IDispatcherService
{
    public void Invoke(Action action)
    {
        // Runs inline on the UI thread; from other threads it is posted and returns before the
        // action runs.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    public Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    // Routes to the native Character Viewer on macOS; ignored elsewhere.
    public void ShowEmojiPicker() => MacNative.EmojiPalette();

    // The Avalonia shell renders the app's collections directly; there is nothing to do here.
    public void RefreshUI() { }
    public void EnableCollectionSynchronization(IEnumerable collection, object lockObject) { }
}

/// In-app message and confirmation dialogs.
public sealed class AvaloniaDialogService : IDialogService
{
    public void ShowMessage(string title, string message) =>
        Dispatcher.UIThread.Post(() => MessageDialog.ShowAsync(title, message));

    public void ShowError(string title, string error) =>
        Dispatcher.UIThread.Post(() => MessageDialog.ShowAsync(title, error));

    public bool AskQuestion(string title, string question)
    {
        // Synchronous questions always answer No; callers needing a real answer must use
        // AskQuestionAsync.
        Program.Log("[Dialog] synchronous question answered No in the trial: " + title);
        return false;
    }

    public bool AskConfirmation(string message, string title) => AskQuestion(title, message);

    public Task<bool> AskQuestionAsync(string title, string message) =>
        Dispatcher.UIThread.InvokeAsync(() => MessageDialog.ShowAsync(title, message, "Yes"));

    public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") =>
        Dispatcher.UIThread.InvokeAsync(() => MessageDialog.AskTextAsync(title, prompt, defaultValue));

    public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) =>
        Dispatcher.UIThread.InvokeAsync(() => MessageDialog.PickExpiryAsync(title));

    // There is no signature editor on this platform.
    public void ShowSignatureEditor() { }

    // Opens the user picker dialog on the UI thread.
    public Task<(List<ChatUser> SelectedUsers, bool AddToHistory)> SelectUsersAsync(
        string title, IEnumerable<ChatUser> availableUsers, bool showHistoryOption = false) =>
        Dispatcher.UIThread.InvokeAsync(() => UserPickerDialog.SelectAsync(title, availableUsers, showHistoryOption));
}

/// Shows user-directory errors in an in-app dialog.
public sealed class AvaloniaUserDialogService : IUserDialogService
{
    public void ShowError(string message, string caption) =>
        Dispatcher.UIThread.Post(() => MessageDialog.ShowAsync(caption, message));
}

/// File dialogs, with image selection for avatars.
public sealed class AvaloniaFileService : IFileService
{
    public string PickFile()
    {
        Program.Log("[File] synchronous PickFile called; use PickFileAsync");
        return string.Empty;
    }

    public async Task<string> PickFileAsync()
    {
        var window = MacPaths.MainWindow;
        if (window is null) return string.Empty;

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
        // A cancelled picker or a file without a local path gives an empty string.
        return files.FirstOrDefault()?.TryGetLocalPath() ?? string.Empty;
    }

    public string GetSaveFilePath(string defaultFileName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            defaultFileName);

    public string PickImageFile() => string.Empty;

    public async Task<string> PickImageFileAsync()
    {
        var choice = await MessageDialog.ChooseAsync(
            "Change profile photo",
            "Take a new photo with the camera, or choose a picture from this Mac.",
            ["Take a photo",
             "Choose from this Mac"]);
        // A negative choice means the dialog was dismissed.
        if (choice < 0) return string.Empty;
        if (choice == 0)
        {
            // A camera capture that yields nothing does not fall through to the file picker.
            return await CameraCaptureWindow.CaptureAsync() ?? string.Empty;
        }

        var window = MacPaths.MainWindow;
        if (window is null) return string.Empty;

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a profile photo",
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
        return files.FirstOrDefault()?.TryGetLocalPath() ?? string.Empty;
    }

    /// <summary>
    /// Square, at most 512 pixels and re-encoded as JPEG before anything leaves the application.
    /// An image that cannot be decoded is returned as it is.
    /// </summary>
    public Task<byte[]?> PrepareProfilePhotoAsync(string imagePath) => Task.Run<byte[]?>(() =>
    {
        try
        {
            using var source = SkiaSharp.SKBitmap.Decode(imagePath);
            // An undecodable image is returned as raw file bytes, unchanged.
            if (source is null) return File.ReadAllBytes(imagePath);

            int edge = Math.Min(source.Width, source.Height);
            // Centre crop to the shorter side, e.g. 800x600 gives edge 600 and the rectangle from
            // (100,0) to (700,600).
            var crop = new SkiaSharp.SKRectI(
                (source.Width - edge) / 2, (source.Height - edge) / 2,
                (source.Width + edge) / 2, (source.Height + edge) / 2);
            using var square = new SkiaSharp.SKBitmap(edge, edge, false);
            source.ExtractSubset(square, crop);

            // Images never grow: a 300-pixel square stays 300, an 800 one becomes 512.
            int target = Math.Min(512, edge);
            using var scaled = square.Resize(new SkiaSharp.SKImageInfo(target, target), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
            // If resizing returns null the unscaled square is encoded instead.
            using var image = SkiaSharp.SKImage.FromBitmap(scaled ?? square);
            // JPEG at quality 85.
            using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);
            return encoded.ToArray();
        }
        catch
        {
            // On any failure the raw bytes are returned if the file exists, otherwise null.
            return File.Exists(imagePath) ? File.ReadAllBytes(imagePath) : null;
        }
    });
}

/// Applies a named chat theme to the running Avalonia application's resources and
/// remembers the choice between runs.
public sealed class AvaloniaThemeService : IThemeService
{
    public ChatTheme Current => _current;
    private ChatTheme _current = ChatThemes.Default;

    public void ApplyTheme(AppTheme theme) => ApplyChatTheme(theme == AppTheme.Dark ? ChatThemes.Dark : ChatThemes.Light);
    public AppTheme GetCurrentTheme() => _current.IsDark ? AppTheme.Dark : AppTheme.Light;

    // Holds the id of the chosen theme.
    private static readonly string ThemeFilePath =
        Path.Combine(MacPaths.AppData, "theme.txt");

    public ChatTheme Saved()
    {
        try
        {
            var id = File.Exists(ThemeFilePath) ? File.ReadAllText(ThemeFilePath).Trim() : null;
            // A missing file passes null to ById; a read failure gives the default theme.
            return ChatThemes.ById(id);
        }
        catch { return ChatThemes.Default; }
    }

    public void ApplyChatTheme(ChatTheme theme, bool persist = true)
    {
        // Entries are replaced individually, so keys from the previous theme are overwritten.
        static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

        var app = global::Avalonia.Application.Current;
        // Without a running application nothing is applied and the current theme stays as it was.
        if (app is null) return;

        app.Resources["ThemePrimaryBrush"] = B(theme.Primary);
        app.Resources["ThemePrimaryHoverBrush"] = B(theme.PrimaryHover);
        app.Resources["ThemePrimaryPressedBrush"] = B(theme.PrimaryPressed);
        app.Resources["OnPrimaryBrush"] = B(theme.OnPrimary);
        app.Resources["TextPrimaryBrush"] = B(theme.TextPrimary);
        app.Resources["TextSecondaryBrush"] = B(theme.TextSecondary);
        app.Resources["TextMutedBrush"] = B(theme.TextMuted);
        app.Resources["TextDisabledBrush"] = B(theme.TextDisabled);
        // The accent is used as a text colour only where it keeps 3:1 contrast on both
        // the sidebar and the chat area; otherwise the secondary text colour is used.
        app.Resources["AccentTextBrush"] = B(ChatThemes.Contrast(theme.Primary, theme.Sidebar) >= 3
                                          && ChatThemes.Contrast(theme.Primary, theme.ChatArea) >= 3
            ? theme.Primary
            : theme.TextSecondary);
        app.Resources["AppBackgroundBrush"] = B(theme.AppBackground);
        app.Resources["HeaderBrush"] = B(theme.Header);
        app.Resources["SidebarBrush"] = B(theme.Sidebar);
        app.Resources["SurfaceBrush"] = B(theme.Surface);
        app.Resources["SearchBoxBrush"] = B(theme.SearchBox);
        app.Resources["HoverBackgroundBrush"] = B(theme.Hover);
        app.Resources["SelectedBackgroundBrush"] = B(theme.Selected);
        app.Resources["ControlBorderBrush"] = B(theme.ControlBorder);
        app.Resources["DividerBrush"] = B(theme.Divider);
        app.Resources["ChatAreaBrush"] = B(theme.ChatArea);
        app.Resources["SentBubbleBrush"] = B(theme.SentBubble);
        app.Resources["SentBubbleTextBrush"] = B(theme.SentText);
        app.Resources["SentBubbleMetaBrush"] = B(theme.SentMeta);
        app.Resources["ReceivedBubbleBrush"] = B(theme.ReceivedBubble);
        app.Resources["ReceivedBubbleTextBrush"] = B(theme.ReceivedText);
        app.Resources["ReceivedBubbleMetaBrush"] = B(theme.ReceivedMeta);
        // Names the Material component library resolves.
        app.Resources["MaterialPrimaryMidBrush"] = B(theme.Primary);
        app.Resources["MaterialPrimaryLightBrush"] = B(theme.PrimaryHover);
        app.Resources["MaterialPrimaryDarkBrush"] = B(theme.PrimaryPressed);
        app.Resources["MaterialPrimaryMidForegroundBrush"] = B(theme.OnPrimary);
        app.Resources["MaterialSecondaryMidBrush"] = B(theme.Primary);
        app.Resources["MaterialPaperBrush"] = B(theme.Surface);
        app.Resources["MaterialBodyBrush"] = B(theme.TextPrimary);
        app.Resources["MaterialBodyLightBrush"] = B(theme.TextSecondary);
        app.Resources["MaterialDividerBrush"] = B(theme.Divider);
        app.RequestedThemeVariant = theme.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        // The current theme is recorded only after all resources are set.
        _current = theme;
        if (persist)
        {
            // A failed save is ignored; the theme still applies for this run.
            try { File.WriteAllText(ThemeFilePath, theme.Id); }
            catch { }
        }
    }
}

/// Keeps the sign-in tokens in an owner-only file in the app-data folder.
public sealed class FileTokenStore : Telnotor.Identity.Client.ITokenStore
{
    private static string FilePath =>
        Path.Combine(MacPaths.AppData, "tokens.json");

    // A missing or damaged file reads as no stored session.
    public async Task<Telnotor.Identity.Client.TokenBundle?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file, bad JSON or a cancelled read all return null.
            return File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize<Telnotor.Identity.Client.TokenBundle>(await File.ReadAllTextAsync(FilePath, ct))
                : null;
        }
        catch { return null; }
    }

    public Task SaveAsync(Telnotor.Identity.Client.TokenBundle tokens, CancellationToken ct = default) =>
        MacPaths.WritePrivateAsync(FilePath, System.Text.Json.JsonSerializer.Serialize(tokens));

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Keeps the application lock record in an owner-only file in the app-data folder.
/// A separate marker remembers that a lock has been configured.
/// </summary>
public sealed class FileAppLockStore : IAppLockStore
{
    private static string FilePath => Path.Combine(MacPaths.AppData, "applock.json");

    public async Task<AppLockState?> LoadAsync(CancellationToken ct = default)
    {
        AppLockState? state = null;
        try
        {
            // A read failure is only logged; the marker check below still decides the result.
            if (File.Exists(FilePath))
            {
                var json = await File.ReadAllTextAsync(FilePath, ct);
                state = AppLockService.Deserialize(json);
            }
        }
        catch (Exception ex)
        {
            Program.Log("[AppLock] lock record unreadable: " + ex.GetType().Name);
        }

        // Nothing readable while the marker is set means the lock record is gone without
        // the lock being cleared. Return a state that no PIN can open.
        if (state is not null && !string.IsNullOrEmpty(state.PinHash))
        {
            // A valid record restores a missing marker so later loss of the record is detected.
            if (!MacAppLockMarker.IsSet()) MacAppLockMarker.Set(true);
            return state;
        }
        // Only when no record with a PIN hash exists does the marker decide between no lock and an
        // unopenable one.
        return MacAppLockMarker.IsSet() ? AppLockTamper.Unopenable() : null;
    }

    public async Task SaveAsync(AppLockState state, CancellationToken ct = default)
    {
        await MacPaths.WritePrivateAsync(FilePath, AppLockService.Serialize(state));
                // The marker is set only after the record is written, so a failed write leaves it
                // unchanged.
                MacAppLockMarker.Set(true);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
                // The marker is cleared after the file removal, so a failed delete keeps the lock
                // marked.
                MacAppLockMarker.Set(false);
        return Task.CompletedTask;
    }
}

/// Restarts by asking LaunchServices for a new instance of the app bundle, then shuts down.
public sealed class MacAppLifecycleService : IAppLifecycleService
{
    public void Restart()
    {
        try
        {
            // The executable sits in <bundle>.app/Contents/MacOS; two levels up is the bundle.
            var bundlePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            // Outside a bundle no relaunch is attempted, but the app still shuts down.
            if (bundlePath.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                System.Diagnostics.Process.Start("open", new[] { "-n", bundlePath });
        }
        catch (Exception ex)
        {
            Program.Log("[App] relaunch failed: " + ex.Message);
        }

        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
