/*
 * Wraps an NAudio wave stream so that reads jump back to the start when it ends, giving endless
 * playback while EnableLooping is true.
 */
using NAudio.Wave;

namespace GarvaRio.WPF.Helpers;

public class LoopStream : WaveStream
{
    private readonly WaveStream _sourceStream;
    public bool EnableLooping { get; set; }

    public LoopStream(WaveStream sourceStream)
    {
        _sourceStream = sourceStream;
        EnableLooping = true;
    }

    public override WaveFormat WaveFormat => _sourceStream.WaveFormat;
    public override long Length => _sourceStream.Length;

    public override long Position
    {
        get => _sourceStream.Position;
        set => _sourceStream.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int totalBytesRead = 0;
        while (totalBytesRead < count)
        {
            int bytesRead = _sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
            if (bytesRead == 0)
            {
                // Stopping when the end is hit at position 0 covers an empty source, which would
                // otherwise rewind and read zero bytes forever; with looping off, a short count
                // marks the end.
                if (_sourceStream.Position == 0 || !EnableLooping)
                {
                    break;
                }

                _sourceStream.Position = 0;
            }

            totalBytesRead += bytesRead;
        }

        return totalBytesRead;
    }

    protected override void Dispose(bool disposing)
    {
        _sourceStream.Dispose();
        base.Dispose(disposing);
    }
}
