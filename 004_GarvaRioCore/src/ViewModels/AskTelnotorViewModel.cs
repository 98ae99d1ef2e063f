using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using GarvaRio.Core.Interfaces;
using GarvaRio.Core.Records;
using GarvaRio.Core.Services;

namespace GarvaRio.Core.ViewModels;

/// <summary>
/// "Ask TelnoTor": one question to the records vault (<see cref="PortalApiService.AskRecordsAsync"/>),
/// the answer, and the records it was drawn from, each opening its record. The citations are placed
/// by the filing master data (<see cref="MeetingFilingClient.GetContextAsync"/>), so each row says
/// where the record is filed. Asking needs the AI records feature of the plan.
/// </summary>
public sealed class AskTelnotorViewModel : ViewModelBase
{
    private readonly PortalApiService _portal;
    private readonly MeetingFilingClient _filing;
    private readonly FeatureAccessService _features;
    private readonly IDispatcherService _dispatcher;
    private MasterDataDto? _masterData;
    private string _question = string.Empty;
    private bool _isAsking;
    private string _errorText = string.Empty;
    private string _answer = string.Empty;

    public AskTelnotorViewModel(PortalApiService portal, MeetingFilingClient filing, FeatureAccessService features, IDispatcherService dispatcher)
    {
        _portal = portal;
        _filing = filing;
        _features = features;
        _dispatcher = dispatcher;
        AskCommand = new AsyncRelayCommand(AskAsync, CanAsk);
        OpenCitationCommand = new RelayCommand<AskCitationDto>(OpenCitation);
    }

    /// <summary>Raised with the link of a citation to open; the window opens it.</summary>
    public event Action<string>? OpenUrlRequested;

    public IAsyncRelayCommand AskCommand { get; }
    public IRelayCommand<AskCitationDto> OpenCitationCommand { get; }
    public ObservableCollection<AskCitationDto> Citations { get; } = new();

    public string Question
    {
        get => _question;
        set
        {
            _question = value ?? string.Empty;
            OnPropertyChanged();
            AskCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsAsking
    {
        get => _isAsking;
        private set { _isAsking = value; OnPropertyChanged(); AskCommand.NotifyCanExecuteChanged(); }
    }

    public string ErrorText
    {
        get => _errorText;
        private set { _errorText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => _errorText.Length > 0;

    public string Answer
    {
        get => _answer;
        private set { _answer = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAnswer)); }
    }

    public bool HasAnswer => _answer.Length > 0;

    private bool CanAsk() => !IsAsking && !string.IsNullOrWhiteSpace(Question);

    private async Task AskAsync()
    {
        // The plan is checked at run time rather than in CanAsk, so the button stays enabled and
        // explains the upgrade.
        if (!_features.CanRecommendWithAi)
        {
            ErrorText = FeatureAccessService.UpgradeHint(FeatureMode.Upsell) ?? "Ask is not available for your account.";
            return;
        }

        IsAsking = true;
        ErrorText = string.Empty;
        Answer = string.Empty;
        // Citations is bound to the view, so it is changed only through the dispatcher.
        _dispatcher.Invoke(Citations.Clear);
        try
        {
            var answer = await _portal.AskRecordsAsync(Question.Trim());
            if (answer is null)
            {
                ErrorText = "The Vault could not answer right now. Please try again.";
                return;
            }

            // Master data is fetched once and then reused. If it cannot be had, citations get an
            // empty location instead of failing.
            _masterData ??= (await _filing.GetContextAsync())?.MasterData;
            foreach (var citation in answer.Citations)
                citation.Location = _masterData?.PathOf(citation.WorkspaceId, citation.FolderId) ?? string.Empty;
            Answer = string.IsNullOrWhiteSpace(answer.Answer) ? "No answer was found in the Vault." : answer.Answer;
            _dispatcher.Invoke(() =>
            {
                foreach (var citation in answer.Citations)
                    Citations.Add(citation);
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network failures, timeouts and unreadable answers all show the retry line. Any other
            // exception propagates.
            ErrorText = "The Vault could not answer right now. Please try again.";
        }
        finally
        {
            // Runs on every path, including the early null return, so Ask becomes available again.
            IsAsking = false;
        }
    }

    /// <summary>Only a citation that carries a link is opened.</summary>
    private void OpenCitation(AskCitationDto? citation)
    {
        // A citation without a link does nothing, so no empty URL is raised.
        if (!string.IsNullOrWhiteSpace(citation?.Url))
            OpenUrlRequested?.Invoke(citation.Url);
    }
}
