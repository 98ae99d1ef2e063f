using System.Windows;
using System.Windows.Media;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views
{
    public partial class IncomingCallWindow : Window
    {
        private static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(30);

        private static readonly string[] AvatarColors =
        {
            "#5b8def", "#e2664f", "#9c6ade", "#2bb673",
            "#e0a32e", "#3aafa9", "#c2536b", "#6f7bf7"
        };

        private readonly System.Windows.Threading.DispatcherTimer _timeoutTimer;
        private bool _closedRemotely;

        public CallInvite Invite { get; }
        public bool? Accepted { get; private set; }
        public bool TimedOut { get; private set; }

        public IncomingCallWindow(CallInvite invite)
        {
            Invite = invite;
            InitializeComponent();

            var callerLabel = string.IsNullOrWhiteSpace(invite.CallerDisplayName)
                ? invite.CallerId
                : invite.CallerDisplayName;
            CallerText.Text = callerLabel;

            var kind = invite.IsVideo ? "Video call" : "Voice call";
            var scope = invite.IsGroup ? " (group)" : string.Empty;
            DetailText.Text = kind + scope;
            HeaderText.Text = invite.IsGroup ? "Incoming group call" : "Incoming call";
            CallTypeIcon.Text = invite.IsVideo ? "🎥" : "🎤";

            AvatarBrush.Color = ColorFor(string.IsNullOrEmpty(invite.CallerId) ? callerLabel : invite.CallerId);
            InitialsText.Text = InitialsFor(callerLabel);

            _timeoutTimer = new System.Windows.Threading.DispatcherTimer { Interval = RingTimeout };
            _timeoutTimer.Tick += (_, _) =>
            {
                _timeoutTimer.Stop();
                if (Accepted is null)
                {
                    // Auto-decline if the user doesn't react within the ring window.
                    TimedOut = true;
                    Accepted = false;
                    Close();
                }
            };
            Loaded += (_, _) => _timeoutTimer.Start();
            Closed += (_, _) => _timeoutTimer.Stop();
            // Closing the prompt from its title bar is a refusal, as the Decline button is.
            Closing += (_, _) => { if (!_closedRemotely) Accepted ??= false; };
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }

        private void OnDeclineClick(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }

        /// <summary>
        /// Closes the prompt because the call was resolved elsewhere. No decline is reported.
        /// </summary>
        public void CloseRemotely()
        {
            _closedRemotely = true;
            Close();
        }

        private static Color ColorFor(string identity)
        {
            var hash = 0;
            foreach (var ch in identity)
                unchecked { hash = (hash * 31) + ch; }
            var color = AvatarColors[System.Math.Abs(hash) % AvatarColors.Length];
            return (Color)ColorConverter.ConvertFromString(color);
        }

        private static string InitialsFor(string name)
        {
            var parts = (name ?? "?").Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "?";
            if (parts.Length == 1)
                return parts[0].Length >= 2 ? parts[0].Substring(0, 2).ToUpperInvariant() : parts[0].ToUpperInvariant();
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        }
    }
}
