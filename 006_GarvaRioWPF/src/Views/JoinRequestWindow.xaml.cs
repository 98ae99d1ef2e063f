using System.Windows;
using System.Windows.Media;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views
{
    public partial class JoinRequestWindow : Window
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        private static readonly string[] AvatarColors =
        {
            "#5b8def", "#e2664f", "#9c6ade", "#2bb673",
            "#e0a32e", "#3aafa9", "#c2536b", "#6f7bf7"
        };

        private readonly System.Windows.Threading.DispatcherTimer _timeoutTimer;

        public JoinCallRequest Request { get; }
        public bool? Accepted { get; private set; }

        public JoinRequestWindow(JoinCallRequest request)
        {
            Request = request;
            InitializeComponent();

            var requesterLabel = string.IsNullOrWhiteSpace(request.RequesterDisplayName)
                ? request.RequesterId
                : request.RequesterDisplayName;
            RequesterText.Text = requesterLabel + " wants to join";

            var kind = request.IsVideo ? "Video call" : "Voice call";
            DetailText.Text = kind + " (group)";
            CallTypeIcon.Text = request.IsVideo ? "🎥" : "🎤";

            AvatarBrush.Color = ColorFor(string.IsNullOrEmpty(request.RequesterId) ? requesterLabel : request.RequesterId);
            InitialsText.Text = InitialsFor(requesterLabel);

            _timeoutTimer = new System.Windows.Threading.DispatcherTimer { Interval = RequestTimeout };
            _timeoutTimer.Tick += (_, _) =>
            {
                _timeoutTimer.Stop();
                if (Accepted is null)
                {
                    // Auto-decline if the user doesn't react within the window.
                    Accepted = false;
                    Close();
                }
            };
            Loaded += (_, _) => _timeoutTimer.Start();
            Closed += (_, _) => _timeoutTimer.Stop();
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e) { Accepted = true; Close(); }
        private void OnDeclineClick(object sender, RoutedEventArgs e) { Accepted = false; Close(); }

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
