/*
 * The banner view model mirrors the update service's current offer into bindable properties and
 * runs a download through that service. The constructor subscribes to OfferChanged and applies the
 * service's current offer immediately. The download path fetches and verifies the manifest again
 * and re-evaluates it with UpdatePolicy. It then downloads the release through the service and
 * asks the platform to open the installer. Background steps reach the UI only through the
 * dispatcher. IsBusy gates both commands and the button text, and a dismissal is remembered as a
 * version string in memory.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Core.Updates;

/// <summary>
/// ViewModel for the in-window "Update" banner.
/// <para>
/// Deliberately <b>non-modal</b>: the text chat behind it keeps working. An optional offer
/// can be dismissed for the session; a required one stays visible.
/// </para>
/// </summary>
public sealed class UpdateBannerViewModel : ViewModelBase
{
    private readonly UpdateCheckService _service;
    private readonly IUpdatePlatform _platform;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;

    private readonly AsyncRelayCommand _download;
    private readonly RelayCommand _dismiss;

    private UpdateOffer? _offer;

    /// <summary>Version of an offer the user dismissed. Not persisted — a new version shows again.</summary>
    private string? _dismissedVersion;

    private bool _isBusy;
    private double _progress;
    private string? _statusMessage;
    private bool _statusIsError;

    public UpdateBannerViewModel(UpdateCheckService service, IUpdatePlatform platform,
        IDispatcherService dispatcher, ILoggerService logger)
    {
        _service = service;
        _platform = platform;
        _dispatcher = dispatcher;
        _logger = logger;

        // The can-execute check reads IsBusy and _offer, so any change to either must call
        // NotifyCanExecuteChanged, as the IsBusy setter and Apply both do.
        _download = new AsyncRelayCommand(DownloadAsync, () => !IsBusy && _offer != null);
        _dismiss = new RelayCommand(Dismiss, () => CanDismiss);

        // OfferChanged fires on whatever thread ran the check, so Apply is pushed through the
        // dispatcher; the direct call below picks up an offer that existed before this
        // subscription.
        service.OfferChanged += () => _dispatcher.Invoke(() => Apply(service.CurrentOffer));
        Apply(service.CurrentOffer);
    }

    public void Start() => _service.Start();

    // ---------------- shape ----------------

    /// <summary>Shown for a new offer, or an optional one not yet dismissed.</summary>
    public bool IsVisible => _offer != null && (_offer.IsRequired || _offer.Release.Version != _dismissedVersion);

    /// <summary>Required offer: no dismiss, download button still live.</summary>
    public bool IsCritical => _offer?.IsRequired ?? false;

    /// <summary>
    /// Neither a required offer nor an offer being downloaded can be dismissed.
    /// </summary>
    public bool CanDismiss => _offer != null && !_offer.IsRequired && !IsBusy;

    public string Message => _offer == null ? "" : BuildMessage(_offer, _service.Options.ProductDisplayName);

    /// <summary>
    /// Only progress strictly between 0 and 1 shows a percentage, truncated by the cast: 0.427
    /// shows "Downloading… 42%". At exactly 0, or at 1 and above, it shows "Please wait…".
    /// </summary>
    public string ButtonText => IsBusy
        ? (_progress is > 0 and < 1 ? $"Downloading… {(int)(_progress * 100)}%" : "Please wait…")
        : "Download";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Returning early on an unchanged value avoids repeated change notifications and
            // command requeries.
            if (_isBusy == value) return;
            _isBusy = value;
            // ButtonText and CanDismiss are computed from IsBusy, so they are announced together
            // with it.
            Raise(nameof(IsBusy), nameof(ButtonText), nameof(CanDismiss));
            _download.NotifyCanExecuteChanged();
            _dismiss.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Non-empty only after a download attempt — "please try again" / "you're up to date".</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        // HasStatus is derived from the message, so it is notified alongside it.
        private set { _statusMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

    public bool StatusIsError
    {
        get => _statusIsError;
        private set { _statusIsError = value; OnPropertyChanged(); }
    }

    public ICommand DownloadCommand => _download;
    public ICommand DismissCommand => _dismiss;

    // ---------------- display strings ----------------

    /// <summary>
    /// Message text for an offer. Public and static so other views can show the same wording.
    /// </summary>
    public static string BuildMessage(UpdateOffer offer, string productName)
    {
        // The leading space lets the text follow the sentence's closing period.
        var whatsNew = string.IsNullOrWhiteSpace(offer.Release.WhatsNew)
            ? ""
            : " " + offer.Release.WhatsNew.Trim();

        // Strip build metadata for display: "0.4.6+ubuntu.26.04" -> "0.4.6".
        var current = offer.CurrentVersion.Split('+')[0];

        return offer.IsRequired
            ? $"Please update now: {productName} {current} has a security problem that is fixed in version {offer.Release.Version}.{whatsNew}"
            : $"{productName} {offer.Release.Version} is available.{whatsNew}";
    }

    // ---------------- state ----------------

    /// <summary>Renders a new offer. Called on the UI thread via <see cref="UpdateCheckService.OfferChanged"/>.</summary>
    public void Apply(UpdateOffer? offer)
    {
        // Only the version strings are compared, and null against null counts as unchanged. While
        // a download runs, the old status is kept so the attempt's progress text is not wiped.
        var changed = offer?.Release.Version != _offer?.Release.Version;
        _offer = offer;

        if (changed && !IsBusy)
        {
            StatusMessage = null;
            StatusIsError = false;
        }

        Raise(nameof(IsVisible), nameof(IsCritical), nameof(CanDismiss), nameof(Message));
        _download.NotifyCanExecuteChanged();
        _dismiss.NotifyCanExecuteChanged();
    }

    private void Dismiss()
    {
        // The command may be executed without a prior CanExecute check, so the rule is enforced
        // here too.
        if (!CanDismiss || _offer == null) return;
        // IsVisible compares against this value, so an offer with any other version string shows
        // the banner again.
        _dismissedVersion = _offer.Release.Version;
        // Per-session only: the notice comes back with the next version.
        Raise(nameof(IsVisible));
    }

    private async Task DownloadAsync()
    {
        // This repeats the command's own gate against re-entry.
        if (_offer == null || IsBusy) return;
        IsBusy = true;
        StatusIsError = false;
        StatusMessage = "Checking the update…";

        try
        {
            // If the fresh fetch below is Unreachable, this snapshot entry is the one downloaded;
            // the service still checks its size and SHA-256.
            var release = _offer.Release;
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every later
            // property update goes through the dispatcher.
            var fetch = await _service.FetchManifestAsync().ConfigureAwait(false);

            // Re-verify instead of trusting _offer, which is a periodic-check snapshot: the feed
            // may have been rewritten in the meantime.
            if (fetch.Outcome == FetchOutcome.Invalid)
            {
                _logger.LogWarning($"[Update] manifest failed verification at download: {fetch.Detail}");
                Fail("The update information failed its security check, so nothing was downloaded or run. Please try again later.");
                return;
            }

            if (fetch.Outcome == FetchOutcome.Verified)
            {
                var fresh = UpdatePolicy.Evaluate(fetch.Manifest!,
                    _service.Options.Product, _platform.Platform ?? "", _platform.CurrentVersion);
                if (fresh == null)
                {
                    // The early return still passes through the finally block, which clears
                    // IsBusy.
                    _dispatcher.Invoke(() => Apply(null)); // version withdrawn — drop the notice
                    return;
                }
                release = fresh.Release;
            }

            SetStatus($"Downloading {_service.Options.ProductDisplayName} {release.Version}…", error: false);

            // Each report is marshalled through the dispatcher before _progress is written and
            // ButtonText is raised.
            var progress = new Progress<double>(p => _dispatcher.Invoke(() =>
            {
                _progress = p;
                OnPropertyChanged(nameof(ButtonText));
            }));

            // The reported progress is bytes received divided by release.Size.
            var result = await _service.DownloadAsync(release, progress).ConfigureAwait(false);
            if (!result.Ok)
            {
                Fail(result.ErrorMessage ?? "The download failed.");
                return;
            }

            SetStatus("Checksum verified. Opening the installer…", error: false);

            string? error;
            try
            {
                // A null result means success; anything else is the text shown to the user.
                // Exceptions are turned into such text below.
                error = await _platform.OpenInstallerAsync(result.FilePath!).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("[Update] could not open the installer", ex);
                error = "The installer could not be opened.";
            }

            if (error == null)
                SetStatus("Installer opened — follow its steps to finish updating.", error: false);
            else
                Fail(error);
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the status instead of reporting an error.
            SetStatus(null, error: false);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Update] download failed", ex);
            Fail("The update could not be downloaded. Please try again later.");
        }
        finally
        {
            // This runs on every exit path, including the early returns. It resets _progress so
            // ButtonText falls back to "Download".
            _dispatcher.Invoke(() =>
            {
                _progress = 0;
                IsBusy = false;
                OnPropertyChanged(nameof(ButtonText));
            });
        }
    }

    private void Fail(string message) => SetStatus(message, error: true);

    /// <summary>
    /// Both values are set in one dispatcher call, with the error flag first, so a bound view never
    /// pairs a new message with the old flag.
    /// </summary>
    private void SetStatus(string? message, bool error)
    {
        _dispatcher.Invoke(() =>
        {
            StatusIsError = error;
            StatusMessage = message;
        });
    }

    /// <summary>
    /// Raises one change notification per name, in the order given.
    /// </summary>
    private void Raise(params string[] names)
    {
        foreach (var n in names) OnPropertyChanged(n);
    }
}
