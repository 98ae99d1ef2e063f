namespace GarvaRio.Core.RemoteControl;

// Works out which monitor got shared from the shared track's dimensions.
// Only a share of a whole monitor can be resolved. A monitor is admitted
// when its aspect ratio (not its absolute size) matches the track's.
//
// One match is unambiguous; several leave the choice open. Missing
// dimensions yield no candidates.
public static class SharedMonitorResolver {
    public static IReadOnlyList<MonitorInfo> Candidates(IReadOnlyList<MonitorInfo> monitors, string displaySurface, int trackWidth, int trackHeight) {
        // A null surface also fails this test, so it yields no candidates.
        if (!string.Equals(displaySurface, "monitor", StringComparison.OrdinalIgnoreCase)) {
            // A share of a window or tab can't be resolved from its dimensions.
            return Array.Empty<MonitorInfo>();
        }

        if (trackWidth <= 0 || trackHeight <= 0) {
            // Without dimensions there is nothing to compare.
            return Array.Empty<MonitorInfo>();
        }

        // Zero-sized monitors are skipped so nothing divides by zero. Ratios must agree within
        // 0.02: a 1280x720 track (1.778) matches a 1920x1080 monitor (1.778) but not a 1920x1200
        // one (1.6).
        return monitors
            .Where(m => m.Width > 0 && m.Height > 0 && Math.Abs((double)m.Width / m.Height - (double) trackWidth / trackHeight) < 0.02)
            .ToList();
    }

    // The single candidate, or null for none-or-several.
    public static MonitorInfo Resolve(IReadOnlyList<MonitorInfo> monitors, string displaySurface, int trackWidth, int trackHeight)
    {
        IReadOnlyList<MonitorInfo> candidates = Candidates(monitors, displaySurface, trackWidth, trackHeight);
        return candidates.Count == 1 ? candidates[0] : null;
    }
}
