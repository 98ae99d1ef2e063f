namespace GarvaRio.Core.Services;

/// <summary>
/// Is a recorded PCM-WAV clip actual silence? Scans the 16-bit samples of the
/// clip's data chunk and reports silence when none rises above <see cref="Threshold"/>.
/// </summary>
public static class WavSilence
{
    /// <summary>A sample whose magnitude stays at or below this counts as silence.</summary>
    public const int Threshold = 64;

    public static bool IsSilent(string path)
    {
        try
        {
            byte[] wav = File.ReadAllBytes(path);
            // "RIFF" — without the magic any random file scans as silence.
            if (wav.Length < 44 || wav[0] != 0x52 || wav[1] != 0x49 || wav[2] != 0x46 || wav[3] != 0x46)
                return false;
            // Only 16-bit samples are scanned.
            if (BitConverter.ToUInt16(wav, 34) != 16) return false;

            // Chunks start after the 12-byte RIFF header; the fmt check above assumes the
            // canonical layout with bits-per-sample at offset 34.
            int offset = 12;
            while (offset + 8 <= wav.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
                // The declared size is clamped to the bytes left, so a truncated or lying header
                // cannot read past the end.
                int size = (int)Math.Min(BitConverter.ToUInt32(wav, offset + 4), (uint)(wav.Length - offset - 8));
                if (id == "data")
                {
                    // An empty or one-byte data chunk holds no sample, so it is not reported as
                    // silent.
                    if (size < 2) return false;
                    // The s + 1 bound drops a trailing odd byte instead of reading half a sample.
                    for (int s = offset + 8; s + 1 < offset + 8 + size; s += 2)
                        if (Math.Abs(BitConverter.ToInt16(wav, s)) > Threshold) return false;
                    return true;
                }
                // RIFF chunks are word-aligned: an odd size is followed by one pad byte, e.g. size
                // 7 advances 16.
                offset += 8 + size + (size & 1);
            }
            // A file with no data chunk is not silent.
            return false;
        }
        catch { return false; } // unreadable → not silent
    }
}
