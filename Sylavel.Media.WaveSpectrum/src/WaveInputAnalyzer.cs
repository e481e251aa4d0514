/*
 * Wraps a native audio document behind a managed API: the constructor creates the document and
 * hands it a status-change callback, and every other member forwards to NativeAudio through the
 * stored pointer. Each member first checks that pointer and, when it is null, does nothing or
 * returns a fixed default. Dispose releases the document through CleanUp and nulls the pointer, so
 * any later call becomes a no-op. Volume, Position and Duration convert between the native numeric
 * forms and .NET values.
 */
using System;
namespace Sylavel.Media.WaveSpectrum
{
  public class WaveInputAnalyzer : IDisposable
  {
    /// <summary>
    /// Native document pointer; null before construction succeeds and after CleanUp, and every
    /// member checks it first.
    /// </summary>
    private unsafe CAudioDoc* audio = null;
    private EventHandler m_StatusChanged;
    /// <summary>
    /// Kept in a field so the delegate stays reachable while native code holds the function pointer
    /// made from it; if it were collected, a native status callback would call into freed memory.
    /// </summary>
    private StatusChangeCallback m_Callback;
    /// <summary>
    /// Creates the native document; statusChanged, when not null, is raised on each change of Status.
    /// </summary>
    public unsafe WaveInputAnalyzer(EventHandler statusChanged)
    {
      this.m_StatusChanged = statusChanged;
      // The handler is read at call time, so a null statusChanged just makes each native
      // notification do nothing.
      this.m_Callback = () => { if(this.m_StatusChanged != null) this.m_StatusChanged(this, EventArgs.Empty); };
      this.audio = NativeAudio.NewAudioDoc(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.m_Callback));
    }
    /// <summary>
    /// Decodes an MP3 file into the document, stopping what plays.
    /// </summary>
    public unsafe void MapFile(string fileName)
    {
      if(this.audio == null) return;
      NativeAudio.MapWaveFile(this.audio, fileName);
    }
    private unsafe void CleanUp()
    {
      // The pointer is copied to a local before the field is cleared, so the quit call still gets
      // the document that was in use.
      CAudioDoc* localPDoc = this.audio;
      if(localPDoc != null)
      {
        // The second argument, 1, is passed to the native quit call as is.
        NativeAudio.QuitCaptureBySecond(localPDoc, 1);
      }
      this.audio = null;
    }
    public unsafe void Play()
    {
      if(this.audio == null) return;
      NativeAudio.StartProcessing(this.audio);
    }
    /// <summary>
    /// Stop playing
    /// </summary>
    public unsafe void Stop()
    {
      if(this.audio == null) return;
      NativeAudio.OverAndStoped(this.audio);
    }
    /// <summary>
    /// Pause playing
    /// </summary>
    public unsafe void Pause()
    {
      if(this.audio == null) return ;
      NativeAudio.OverAndPaused(this.audio);
    }
    public unsafe void Close() {
      if(this.audio == null)	return ;
      NativeAudio.QuitPlayback(this.audio);
    }
    public unsafe double[][] CurrentSpectrum
    {
      get
      {
        // Two channels (index 0 and 1) of 12 bands each; with no document, every value stays 0.0.
        double[][] spectrum = new double[][]{ new double[12], new double[12] };
        for(int i = 0; i < 12; i++)
        {
          double localLocalLeftDoubleValue;
          CAudioDoc* localLocal0 = this.audio;
          if(localLocal0 != null)
          {
            localLocalLeftDoubleValue = NativeAudio.getSpectumValue(localLocal0, 0, i);
          }
          else
          {
            localLocalLeftDoubleValue = 0.0;
          }
          spectrum[0][i] = localLocalLeftDoubleValue;
          double localLocalRightDoubleValue;
          CAudioDoc* localLocal1 = this.audio;
          if(localLocal1 != null)
          {
            localLocalRightDoubleValue = NativeAudio.getSpectumValue(localLocal1, 1, i);
          }
          else
          {
            localLocalRightDoubleValue = 0.0;
          }
          spectrum[1][i] = localLocalRightDoubleValue;
        }
        return spectrum;
      }
    }
    /// <summary>
    /// Get or set the current playing position, hour:minute:second
    /// 返回当前时间点 时：分：秒
    /// </summary>
    public unsafe System.TimeSpan Position
    {
      get
      {
        System.TimeSpan localLocalResult;
        if(this.audio == null)
        {
          localLocalResult = System.TimeSpan.Zero;
        }
        else
        {
          // The native call returns seconds as a double, which FromSeconds turns into a TimeSpan.
          System.TimeSpan localLocal1 = System.TimeSpan.FromSeconds(NativeAudio.getCurrentPlayTime(this.audio));
          localLocalResult = localLocal1;
        }
        System.TimeSpan localLocal2 = localLocalResult;
        return localLocal2;
      }
      set
      {
        CAudioDoc* localLocal3 = this.audio;
        if(localLocal3 == null) return;
        // TotalSeconds keeps fractions of a second, so the native side gets the same seconds unit
        // the getter reads.
        NativeAudio.SetCurrentPlayTime(localLocal3, value.TotalSeconds);
      }
    }
    /// <summary>
    /// Get duration of current wave file
    /// 得到当前文件的总时间 时：分：秒
    /// </summary>
    public unsafe System.TimeSpan Duration
    {
      get
      {
        System.TimeSpan localLocalResult;
        if(this.audio == null)
        {
          localLocalResult = System.TimeSpan.Zero;
        }
        else
        {
          System.TimeSpan localLocal1 = System.TimeSpan.FromSeconds(NativeAudio.getTotalPlayTime(this.audio));
          localLocalResult = localLocal1;
        }
        System.TimeSpan localLocal2 = localLocalResult;
        return localLocal2;
      }
    }
    public unsafe int Status
    {
      get
      {
        int localLocalResult;
        if(this.audio == null)
        {
          // With no document, Status reports 0.
          localLocalResult = 0;
        }
        else
        {
          int localLocal0 = NativeAudio.getPlayStatus(this.audio);
          localLocalResult = localLocal0;
        }
        int localLocal1 = localLocalResult;
        return localLocal1;
      }
    }
    /// <summary>
    /// Volume from 0 to 2 (1.0 - standard)
    /// </summary>
    public unsafe double Volume
    {
      get
      {
        double localLocalResult;
        if(this.audio == null)
        {
          // With no document, the getter reports the standard level 1.0.
          localLocalResult = 1.0;
        }
        else
        {
          // Maps the native value to the 0–2 scale: native -10000 gives 0.0, 0 gives 1.0, 10000
          // gives 2.0.
          localLocalResult = (NativeAudio.getVolumeValue(this.audio) + 10000) / 10000.0;
        }
        double localLocal2 = localLocalResult;
        return localLocal2;
      }
      set
      {
        CAudioDoc* localLocal3 = this.audio;
        if(localLocal3 == null) return;
        // Inverse of the getter's mapping: 0.5 gives 0.5 * 10000 - 10000 = -5000; the cast
        // truncates toward zero and nothing clamps the value.
        NativeAudio.setVolumeValue(localLocal3, (int)(value * 10000.0 - 10000.0));
      }
    }
    protected virtual void Dispose(bool disposing)
    {
      // Only the disposing path releases the document; Dispose(false) does nothing.
      if(disposing)
      {
		this.CleanUp();
      }
    }
    public void Dispose()
    {
      // Take yourself off the Finalization queue
      // to prevent finalization code for this object
      // from executing a second time.
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}

/// <summary>
/// Parameterless callback type; the native side calls it through the function pointer made in the
/// constructor.
/// </summary>
internal delegate void StatusChangeCallback();
