// Stand-in for the sound card's wave output device, which this machine lacks: nothing is heard.
// Write takes a block of interleaved samples and holds the caller for as long as the block would
// sound, so that playback runs in real time.
using System;
using System.Threading;

internal static class WaveOut
{
  public static void Write(float[] block, int frames, int channels, int rate)
  {
    Thread.Sleep(TimeSpan.FromSeconds((double)frames / rate));
  }
}
