using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NLayer;

/// <summary>
/// The native audio document: the decoded file (interleaved floats in unmanaged memory), its
/// transport, volume, status callback and the spectrum of the block last sent to the output.
/// </summary>
internal unsafe struct CAudioDoc
{
  public float* samples;
  public int channels;
  public int rate;
  public long frames;
  public long current;
  public int status;
  public int volume;
  public int halt;
  public IntPtr callback;
  public IntPtr thread;
  public fixed double spectrum[24];
}

/// <summary>
/// The functions on a CAudioDoc. Status is 1 stopped, 2 playing, 3 paused; each change calls the
/// document's callback once. Volume runs from -10000 to 10000, 0 standard.
/// </summary>
internal static unsafe class NativeAudio
{
  private const int BlockFrames = 1024;
  public static CAudioDoc* NewAudioDoc(IntPtr callback)
  {
    CAudioDoc* doc = (CAudioDoc*)NativeMemory.AllocZeroed((nuint)sizeof(CAudioDoc));
    doc->status = 1;
    doc->callback = callback;
    return doc;
  }
  /// <summary>
  /// Decodes an MPEG audio file; if that throws, the document keeps the file it had.
  /// </summary>
  public static void MapWaveFile(CAudioDoc* doc, string fileName)
  {
    List<float> decoded = new List<float>();
    float[] buffer = new float[4608];
    using MpegFile mp3 = new MpegFile(fileName);
    for(int read; (read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0; ) decoded.AddRange(buffer.AsSpan(0, read));
    QuitPlayback(doc);
    doc->samples = (float*)NativeMemory.Alloc((nuint)decoded.Count, sizeof(float));
    CollectionsMarshal.AsSpan(decoded).CopyTo(new Span<float>(doc->samples, decoded.Count));
    doc->channels = mp3.Channels;
    doc->rate = mp3.SampleRate;
    doc->frames = decoded.Count / mp3.Channels;
  }
  public static void StartProcessing(CAudioDoc* doc)
  {
    if(doc->samples == null || doc->status == 2) return;
    Halt(doc);
    Thread thread = new Thread(() => Playback(doc)) { IsBackground = true };
    doc->thread = GCHandle.ToIntPtr(GCHandle.Alloc(thread));
    SetStatus(doc, 2);
    thread.Start();
  }
  public static void OverAndPaused(CAudioDoc* doc)
  {
    Halt(doc);
    if(doc->status == 2) SetStatus(doc, 3);
  }
  public static void OverAndStoped(CAudioDoc* doc)
  {
    Halt(doc);
    Rewind(doc);
  }
  public static void QuitPlayback(CAudioDoc* doc)
  {
    OverAndStoped(doc);
    NativeMemory.Free(doc->samples);
    doc->samples = null;
    doc->frames = 0;
  }
  /// <summary>
  /// Stops and releases the file; flag 1 frees the document too. Returns the pointer given.
  /// </summary>
  public static void* QuitCaptureBySecond(CAudioDoc* doc, int flag)
  {
    QuitPlayback(doc);
    if(flag == 1) NativeMemory.Free(doc);
    return doc;
  }
  public static double getCurrentPlayTime(CAudioDoc* doc) => Seconds(doc, doc->current);
  public static double getTotalPlayTime(CAudioDoc* doc) => Seconds(doc, doc->frames);
  public static void SetCurrentPlayTime(CAudioDoc* doc, double seconds)
  {
    doc->current = Math.Clamp((long)(seconds * doc->rate), 0, doc->frames);
  }
  public static int getPlayStatus(CAudioDoc* doc) => doc->status;
  public static int getVolumeValue(CAudioDoc* doc) => doc->volume;
  public static void setVolumeValue(CAudioDoc* doc, int volume)
  {
    doc->volume = Math.Clamp(volume, -10000, 10000);
  }
  public static double getSpectumValue(CAudioDoc* doc, int channel, int band) => doc->spectrum[channel * 12 + band];
  private static double Seconds(CAudioDoc* doc, long frames) => doc->rate == 0 ? 0 : (double)frames / doc->rate;
  private static void SetStatus(CAudioDoc* doc, int status)
  {
    if(doc->status == status) return;
    doc->status = status;
    ((delegate* unmanaged<void>)doc->callback)();
  }
  private static void Rewind(CAudioDoc* doc)
  {
    doc->current = 0;
    new Span<double>(doc->spectrum, 24).Clear();
    SetStatus(doc, 1);
  }
  /// <summary>
  /// Ends the playback thread, if any, and waits for it.
  /// </summary>
  private static void Halt(CAudioDoc* doc)
  {
    if(doc->thread == IntPtr.Zero) return;
    GCHandle handle = GCHandle.FromIntPtr(doc->thread);
    doc->halt = 1;
    ((Thread)handle.Target).Join();
    handle.Free();
    doc->thread = IntPtr.Zero;
    doc->halt = 0;
  }
  /// <summary>
  /// Sends the file to the output from the current frame, a block at a time with the volume
  /// applied, and keeps each block's spectrum: per channel, the peak FFT magnitude of 12 bands
  /// spaced evenly in octaves (band b spans bins 2^(0.75 b) to 2^(0.75 (b + 1))).
  /// </summary>
  private static void Playback(CAudioDoc* doc)
  {
    float[] block = new float[BlockFrames * doc->channels];
    double[] channel = new double[BlockFrames];
    for(long pos; doc->halt == 0 && (pos = doc->current) < doc->frames; )
    {
      int count = (int)Math.Min(BlockFrames, doc->frames - pos);
      float gain = (doc->volume + 10000) / 10000f;
      for(int i = 0; i < count * doc->channels; i++) block[i] = doc->samples[pos * doc->channels + i] * gain;
      for(int c = 0; c < doc->channels; c++)
      {
        Array.Clear(channel);
        for(int i = 0; i < count; i++) channel[i] = block[i * doc->channels + c];
        double[] magnitude = FftSharp.FFT.Magnitude(FftSharp.FFT.Forward(channel));
        for(int b = 0; b < 12; b++)
        {
          double peak = 0;
          for(int k = (int)Math.Pow(2, 0.75 * b); k <= (int)Math.Pow(2, 0.75 * (b + 1)); k++) peak = Math.Max(peak, magnitude[k]);
          doc->spectrum[c * 12 + b] = peak;
        }
      }
      if(doc->channels == 1) new Span<double>(doc->spectrum, 12).CopyTo(new Span<double>(doc->spectrum + 12, 12));
      WaveOut.Write(block, count, doc->channels, doc->rate);
      Interlocked.CompareExchange(ref doc->current, pos + count, pos);
    }
    if(doc->halt == 0) Rewind(doc);
  }
}
