/*
 * Runs a sign-in screen with two paths. The OIDC path restores a cached session or starts an
 * interactive login through TelnotorAuthClient. The local path, gated by DebugLocalLogin, signs in
 * as a user picked from a list, with no authentication. Both paths set IsBusy, which re-evaluates
 * both commands, then fill ResolvedUserId and call RequestClose(true) on success. Failures go to
 * ErrorMessage/HasError rather than being thrown. The debug user list comes from an HTTP endpoint
 * tried at each candidate base URL in turn, then from the local database, then an empty list.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarvaRio.Core.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using CommunityToolkit.Mvvm.Input;
    using GarvaRio.Core.Interfaces;
    using Telnotor.Common.Models;
    using Telnotor.Identity.Client;
    using GarvaRio.Core.Services;
    using Microsoft.Extensions.Configuration;

    public class LoginViewModel : ViewModelBase
    {
        private readonly TelnotorAuthClient _auth;
        private bool _isBusy;
        private string _statusMessage = string.Empty;
        private string _errorMessage = string.Empty;
        private readonly Microsoft.Extensions.Logging.ILogger<LoginViewModel> _logger;
        private readonly ILocalDatabaseService _localDb;
        private readonly IConfiguration _config;
        private readonly IDispatcherService _dispatcher;
        public ObservableCollection<SelectableUser> LocalUsers { get; } = new();
        private SelectableUser _selectedLocalUser;
        /// <summary>
        /// Both commands' CanExecute read IsBusy, so the setter notifies them and the derived
        /// IsIdle. IsBusy is first assigned only after the constructor has created both commands,
        /// so they are never null here.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsIdle));
                LoginCommand.NotifyCanExecuteChanged();
                LocalLoginCommand.NotifyCanExecuteChanged();
            }
        }
        public bool IsIdle => !IsBusy;

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed from ErrorMessage, so both are raised together; assigning
            // string.Empty clears the visible error.
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// The caller reads this after RequestClose. The OIDC path never leaves it empty because it
        /// falls back to "unknown". The local path copies the selected user's StringId and leaves
        /// ResolvedDisplayName untouched.
        /// </summary>
        public string? ResolvedUserId { get; private set; }
        public string? ResolvedDisplayName { get; private set; }

        /// <summary>Invoked with true when login succeeded.</summary>
        public Action<bool?>? RequestClose { get; set; }

        public IAsyncRelayCommand LoginCommand { get; }
        public IAsyncRelayCommand LocalLoginCommand { get; }
        /// <summary>
        /// LocalLoginCommand needs a non-null selection, so its CanExecute is refreshed on every
        /// change.
        /// </summary>
        public SelectableUser SelectedLocalUser
        {
            get => _selectedLocalUser;
            set
            {
                _selectedLocalUser = value;
                OnPropertyChanged(nameof(SelectedLocalUser));
                LocalLoginCommand.NotifyCanExecuteChanged();
            }
        }
        public bool DebugLocalLogin { get; } = false;

        /// <summary>
        /// Only auth is required. Every use of logger, localDb, config and dispatcher is guarded
        /// with ?. or a null test, so any of them may be omitted.
        /// </summary>
        public LoginViewModel(
            TelnotorAuthClient auth, ILogger<LoginViewModel> logger = null, ILocalDatabaseService localDb = null, IConfiguration config = null, IDispatcherService dispatcher = null)
        {
            _auth = auth;
            _logger = logger;
            _localDb = localDb;
            _config = config;
            _dispatcher = dispatcher;
            DebugLocalLogin = false;

            LoginCommand = new AsyncRelayCommand(ExecuteLoginAsync, () => !IsBusy);
            // Local login is enabled only when all three hold: the debug flag, a selected user,
            // and no operation in progress.
            LocalLoginCommand = new AsyncRelayCommand(ExecuteLocalLoginAsync, () => DebugLocalLogin && SelectedLocalUser != null && !IsBusy);

            if (DebugLocalLogin)
            {
                // The task is discarded; LoadLocalUsersAsync catches its own exceptions and
                // reports them through ErrorMessage.
                _ = LoadLocalUsersAsync();
            }
        }
        private async Task LoadLocalUsersAsync()
        {
            try
            {
                var users = await LoadDebugUsersAsync();

                // With a dispatcher, the collection is rebuilt inside Invoke so bound views see
                // changes on the UI thread; without one it is mutated on the current thread.
                if (_dispatcher != null)
                {
                    _dispatcher.Invoke(() =>
                    {
                        LocalUsers.Clear();
                        foreach (var u in users)
                            LocalUsers.Add(new SelectableUser(u));
                    });
                }
                else
                {
                    LocalUsers.Clear();
                    foreach (var u in users)
                        LocalUsers.Add(new SelectableUser(u));
                }

                // An empty result is not an exception, so it is reported separately here.
                if (users.Count == 0)
                {
                    ErrorMessage = "No debug users found. Start GarvaRio.API and verify DebugUsersApiBaseUrl/ApiBaseUrl.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load users: {ex.Message}";
            }
        }

        /// <summary>
        /// A non-empty API result wins. Otherwise the local database result is returned as is, even
        /// if empty; with no database the result is an empty list.
        /// </summary>
        private async Task<List<ChatUser>> LoadDebugUsersAsync()
        {
            var apiUsers = await TryLoadUsersFromApiAsync();
            if (apiUsers.Count > 0)
                return apiUsers;

            if (_localDb != null)
                return await _localDb.GetUsersAsync();

            return new List<ChatUser>();
        }

        /// <summary>
        /// Each base URL is tried in order. A non-success status, a null or empty body, or an
        /// exception moves on to the next; exceptions are logged as warnings. The first non-empty
        /// list is returned.
        /// </summary>
        private async Task<List<ChatUser>> TryLoadUsersFromApiAsync()
        {
            foreach (var baseUrl in GetDebugUserApiBaseUrls())
            {
                try
                {
                    using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
                    using var response = await http.GetAsync("api/users/debug");

                    if (!response.IsSuccessStatusCode)
                        continue;

                    // Case-insensitive matching lets JSON names that differ from ChatUser's
                    // properties only by case still bind.
                    var users = await response.Content.ReadFromJsonAsync<List<ChatUser>>(new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    if (users is { Count: > 0 })
                        return users;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Debug user list API call failed for {BaseUrl}", baseUrl);
                }
            }

            return new List<ChatUser>();
        }

        private IEnumerable<string> GetDebugUserApiBaseUrls()
        {
            return new[]
            {
                _config?["DebugUsersApiBaseUrl"],
                _config?["ApiBaseUrl"],
                "http://localhost:5001/"
            }
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!.EndsWith("/", StringComparison.Ordinal) ? v! : v + "/")
            .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The null check repeats the CanExecute condition so a direct call without a selection
        /// does nothing.
        /// </summary>
        private async Task ExecuteLocalLoginAsync()
        {
            if (SelectedLocalUser == null)
                return;

            IsBusy = true;
            ErrorMessage = string.Empty;

            try
            {
                ResolvedUserId = SelectedLocalUser.User.StringId;

                StatusMessage = $"Signed in as {SelectedLocalUser.User.DisplayName}";

                // RequestClose runs before the finally block, so the handler still sees IsBusy as
                // true.
                RequestClose?.Invoke(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteLoginAsync()
        {
            // Clears any earlier failure before a new attempt.
            ErrorMessage = string.Empty;
            StatusMessage = "Opening secure browser...";
            IsBusy = true;

            try
            {
                // With a cached session the browser is skipped and identity comes from the cached
                // ID token claims.
                if (await _auth.IsAuthenticatedAsync())
                {
                    StatusMessage = "Restoring session...";
                    var claims = await _auth.GetCachedIdTokenClaimsAsync();
                    // The first non-empty of sub, preferred_username and email becomes the user
                    // id.
                    ResolvedUserId = ExtractClaim(claims, "sub", "preferred_username", "email");
                    ResolvedDisplayName = ExtractClaim(claims, "name");
                }
                else
                {
                    var result = await _auth.LoginAsync();
                    if (result.IsError)
                    {
                        ErrorMessage = result.Error ?? "Sign-in failed.";
                        _logger?.LogWarning("Login failed: {Error}", ErrorMessage);
                        // The early return still runs the finally block, so IsBusy is reset, but
                        // RequestClose is not invoked.
                        return;
                    }

                    ResolvedUserId = OidcClaims.ExtractUserId(result.User);
                    ResolvedDisplayName = result.User?.FindFirst("name")?.Value;
                }

                // Guarantees a non-empty id for the caller when no claim supplied one.
                if (string.IsNullOrEmpty(ResolvedUserId))
                    ResolvedUserId = "unknown";

                StatusMessage = "Signed in.";
                RequestClose?.Invoke(true);
            }
            catch (Exception ex)
            {
                // Any exception from the auth client ends up here; the window stays open and the
                // message is shown.
                ErrorMessage = ex.Message;
                _logger?.LogError(ex, "Login exception");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns null for a null dictionary. Otherwise it checks the names in order and skips
        /// present-but-empty values. With {sub: "", email: "e1"} and names sub, preferred_username,
        /// email, the result is "e1".
        /// </summary>
        private static string? ExtractClaim(IDictionary<string, string>? claims, params string[] names)
        {
            if (claims == null)
                return null;

            foreach (var name in names)
            {
                if (claims.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
                    return value;
            }

            return null;
        }
    }
}
