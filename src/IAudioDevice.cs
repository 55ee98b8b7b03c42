/*
 * Defines how callers record and play 960-sample frames and read diagnostic counters and playback
 * buffering.
 */
using System;

namespace TorleVel.Voice
{
public interface IAudioDevice:IDisposable
{
    bool MicrophoneAvailable{get;}
    void Record(bool enabled);
    void Play(short[] samples);
    void Silence();
}

public interface IAudioDiagnostics
{
    int InputFrames{get;}
    int OutputFrames{get;}
    int Peak{get;}
    int InputError{get;}
    int OutputError{get;}
    bool OutputAvailable{get;}
}

public interface IPlaybackClock
{
    int BufferedFrames{get;}
}
}
