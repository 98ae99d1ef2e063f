/*
 * Opens call windows owned by the application's main window: either a full call window, built from
 * the session plus the chat, user-session, call and token services injected here, or a self-test
 * window that needs only the self-test session. Both are shown modelessly, so each method returns
 * at once.
 */
using System.Windows;
using GarvaRio.Core.Auth;
using GarvaRio.Core.Interfaces;
using GarvaRio.WPF.Views;

namespace GarvaRio.WPF.Services
{
    /// <summary>Opens a LiveKitCallWindow for an accepted or outgoing call, or for a self-test echo session.</summary>
    public sealed class LiveKitCallLauncher : ILiveKitCallLauncher
    {
        private readonly IChatService _chatService;
        private readonly IUserSession _userSession;
        private readonly ILiveKitCallService _callService;
        private readonly IAccessTokenProvider _tokenProvider;

        public LiveKitCallLauncher(IChatService chatService, IUserSession userSession,
            ILiveKitCallService callService, IAccessTokenProvider tokenProvider)
        {
            _chatService = chatService;
            _userSession = userSession;
            _callService = callService;
            _tokenProvider = tokenProvider;
        }

        public void Launch(Telnotor.Common.Models.LiveKitSessionResponse session)
        {
            // A new window is created on every call; nothing here tracks or reuses a window
            // already open for the same session.
            var window = new LiveKitCallWindow(session, _chatService, _userSession, _callService, _tokenProvider)
            {
                Owner = Application.Current.MainWindow
            };
            window.Show();
        }

        public void LaunchSelfTest(Telnotor.Common.Models.LiveKitSelfTestResponse session)
        {
            var window = new SelfTestCallWindow(session) { Owner = Application.Current.MainWindow };
            window.Show();
        }
    }
}
