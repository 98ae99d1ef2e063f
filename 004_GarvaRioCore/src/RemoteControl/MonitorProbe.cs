namespace GarvaRio.Core.RemoteControl;

// The colour probe, as plain data and pure functions: each candidate
// monitor is tinted with its own solid colour, and a sampled pixel tells
// which candidate it belongs to.
public static class MonitorProbe {
    // Where the colour is sampled, as fractions of a candidate's width and
    // height.
    public const double CentreX = 0.5;
    public const double CentreY = 0.1;

    public const double SizeOfHeight = 0.1;

    // The candidate colours: red, green, blue, magenta, yellow and cyan.
    public static readonly IReadOnlyList<(byte R, byte G, byte B)> Colours = new (byte, byte, byte)[] {
        (255, 0, 0),
        (0, 255, 0),
        (0, 0, 255),
        (255, 0, 255),
        (255, 255, 0),
        (0, 255, 255),
    };

    // One candidate per colour.
    public static int MaxCandidates => Colours.Count;

    // The candidate whose colour a sampled pixel (r, g, b) matches, or -1
    // when the read is indecisive. The nearest candidate colour has to be
    // within 90 of the pixel, and the runner-up at least 90 further away.
    public static int Match(int r, int g, int b, int candidateCount) {
        // Counts beyond the palette are capped. A count of zero or less runs no comparison and
        // ends at -1.
        int n = Math.Min(candidateCount, Colours.Count);
        int nearest = -1;
        double nearestDistance = double.MaxValue;
        double runnerUpDistance = double.MaxValue;
        for (int i = 0; i < n; i++) {
            (byte R, byte G, byte B) = Colours[i];
            double distance = Math.Sqrt(Math.Pow(r - R, 2) + Math.Pow(g - G, 2) + Math.Pow(b - B, 2));
            if (distance < nearestDistance) {
                // The displaced nearest becomes the runner-up, so the margin is always measured
                // against the second-closest colour.
                runnerUpDistance = nearestDistance;
                nearestDistance = distance;
                nearest = i;
            } else if (distance < runnerUpDistance) {
                runnerUpDistance = distance;
            }
        }

        // With one candidate the runner-up stays at MaxValue, so only the limit of 90 applies. A
        // pixel of (255, 0, 0) is 0 from red and 255 from magenta, so it matches red.
        if (nearestDistance <= 90 && runnerUpDistance - nearestDistance >= 90) {
            return nearest;
        }

        return -1;
    }
}
