/*
 * Plays one audio file at a time through NAudio. Play checks the path, stops and disposes any
 * current playback, then builds a new reader and output and starts them. Play, Stop and the
 * playback-stopped callback all touch the reader and output under one lock, and the callback
 * cleans up only for the current output.
 */
using System;
using System.IO;
using NAudio.Wave;

/// <summary>Plays audio files via NAudio's WaveOutEvent.</summary>
internal sealed class FlashDealersNAudioChannel : IDisposable
{
    private readonly object _sync = new object();
    private WaveOutEvent _output;
    private AudioFileReader _reader;
    public bool Play(string filePath, int volume1000)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        string full;
        try
        {
            full = Path.GetFullPath(filePath.Trim());
        }
        catch
        {
            return false;
        }

        if (!File.Exists(full))
            return false;

        lock (_sync)
        {
            StopInternal();
            try
            {
                _reader = new AudioFileReader(full);
                // Scales the 0–1000 input to 0–1 and clamps it: 250 gives 0.25, 1500 gives 1.0,
                // and -5 gives 0.
                _reader.Volume = Math.Max(0f, Math.Min(1f, volume1000 / 1000f));
                _output = new WaveOutEvent
                {
                    DesiredLatency = 100,
                    NumberOfBuffers = 3
                };
                // Hooked before Play so that playback ending on its own disposes the reader and
                // output.
                _output.PlaybackStopped += OnPlaybackStopped;
                _output.Init(_reader);
                _output.Play();
                return true;
            }
            catch
            {
                // Releases whatever was built before the failure, such as a reader whose output
                // failed to start.
                StopInternal();
                return false;
            }
        }
    }
    public void Stop()
    {
        lock (_sync)
            StopInternal();
    }
    private void OnPlaybackStopped(object sender, StoppedEventArgs e)
    {
        lock (_sync)
        {
            // Ignores a late event from an output that a newer Play already replaced, so it cannot
            // dispose the new playback.
            if (!ReferenceEquals(sender, _output))
                return;
            DisposePlaybackObjects();
        }
    }
    private void StopInternal()
    {
        if (_output != null)
        {
            try
            {
                // Unhooks before stopping so a deliberate stop does not trigger the callback;
                // disposal happens below instead.
                _output.PlaybackStopped -= OnPlaybackStopped;
            }
            catch
            {
            }

            try
            {
                _output.Stop();
            }
            catch
            {
            }
        }

        DisposePlaybackObjects();
    }

    private void DisposePlaybackObjects()
    {
        if (_output != null)
        {
            try
            {
                _output.Dispose();
            }
            catch
            {
            }
            _output = null;
        }
        if (_reader != null)
        {
            try
            {
                _reader.Dispose();
            }
            catch
            {
            }
            _reader = null;
        }
    }
    public void Dispose()
    {
        Stop();
    }
}
