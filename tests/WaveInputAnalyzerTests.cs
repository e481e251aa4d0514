/*
 * Tests drive a WaveInputAnalyzer with a one-second tone file through mapping, play, pause, stop,
 * seeking, closing, disposal, spectrum and volume, and check the console program as a separate
 * process. Timing checks rely on playback advancing in real time, so the waits poll Position or
 * Status rather than sleeping a fixed amount. Status values follow 1 stopped, 2 playing, 3 paused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sylavel.Media.WaveSpectrum;
using Xunit;

public class WaveInputAnalyzerTests
{
  /// <summary>
  /// The tests expect this file to last 1.0 seconds and each of its two channels to peak in one
  /// band: 5 for the first, 9 for the second.
  /// </summary>
  private const string Tone = "tone.mp3";
  private static readonly TimeSpan Half = TimeSpan.FromSeconds(0.5);

  /// <summary>
  /// Polls every 5 ms and fails the test once 10 seconds pass without the condition holding.
  /// </summary>
  private static void WaitFor(Func<bool> condition)
  {
    Stopwatch watch = Stopwatch.StartNew();
    while(!condition())
    {
      Assert.True(watch.Elapsed.TotalSeconds < 10, "timed out");
      Thread.Sleep(5);
    }
  }

  /// <summary>
  /// Returns the first index holding the maximum; for {0, 2, 7, 7} it gives 2.
  /// </summary>
  private static int Loudest(double[] bands) => Array.IndexOf(bands, bands.Max());

  [Theory]
  [InlineData(Tone, true)]
  [InlineData("missing.mp3", false)]
  public void ConsoleProgramPlaysAFileUntilInputEnds(string file, bool plays)
  {
    ProcessStartInfo info = new ProcessStartInfo("dotnet", new[] { "ConsoleTest.dll", file })
      { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    using Process process = Process.Start(info);
    // Closing standard input at once ends the input the program plays until, so it can exit.
    process.StandardInput.Close();
    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
    process.WaitForExit();
    // A playable file must print "Listening..." and exit with 0; a missing file must do neither.
    Assert.Equal(plays, output.Contains("Listening..."));
    Assert.Equal(plays, process.ExitCode == 0);
  }

  [Fact]
  public void MapFileReadsTheDurationAndKeepsItWhenAFileIsNotMpeg()
  {
    using WaveInputAnalyzer analyzer = new WaveInputAnalyzer(null);
    Assert.Equal(TimeSpan.Zero, analyzer.Duration);
    Assert.Equal(1, analyzer.Status);
    analyzer.MapFile(Tone);
    Assert.Equal(1.0, analyzer.Duration.TotalSeconds, 3);
    Assert.Equal(TimeSpan.Zero, analyzer.Position);
    string text = Path.GetTempFileName();
    File.WriteAllText(text, "not audio");
    // The duration still reads 1.0 after the failure, so the earlier file is kept.
    Assert.Throws<InvalidDataException>(() => analyzer.MapFile(text));
    Assert.Equal(1.0, analyzer.Duration.TotalSeconds, 3);
  }

  [Fact]
  public void PlayPauseStopAndTheEndSetStatusPositionAndRaiseEvents()
  {
    List<(object, int)> events = new List<(object, int)>();
    WaveInputAnalyzer analyzer = null;
    // The handler reads Status when each event fires, so the list records the status each change
    // led to.
    analyzer = new WaveInputAnalyzer((sender, e) => { lock(events) events.Add((sender, analyzer.Status)); });
    using(analyzer)
    {
      analyzer.MapFile(Tone);
      analyzer.Play();
      Assert.Equal(2, analyzer.Status);
      WaitFor(() => analyzer.Position.TotalSeconds > 0.2);
      analyzer.Pause();
      TimeSpan held = analyzer.Position;
      Thread.Sleep(100);
      // After 100 ms paused, neither status nor position has moved.
      Assert.Equal((3, held), (analyzer.Status, analyzer.Position));
      analyzer.Play();
      WaitFor(() => analyzer.Position > held);
      analyzer.Stop();
      Assert.Equal((1, TimeSpan.Zero), (analyzer.Status, analyzer.Position));
      Stopwatch watch = Stopwatch.StartNew();
      analyzer.Play();
      WaitFor(() => analyzer.Status == 1);
      // A full pass from zero takes about the file's one second of real time; 0.9 leaves slack.
      Assert.True(watch.Elapsed.TotalSeconds > 0.9, "plays in real time");
      Assert.Equal(TimeSpan.Zero, analyzer.Position);
    }
    // Play, pause, play, stop, play and the natural end each raise exactly one event, with the
    // analyzer as sender.
    Assert.Equal(new[] { 2, 3, 2, 1, 2, 1 }.Select(status => ((object)analyzer, status)), events);
  }

  [Fact]
  public void PositionSeeksWhenStoppedPausedAndPlaying()
  {
    using WaveInputAnalyzer analyzer = new WaveInputAnalyzer(null);
    analyzer.MapFile(Tone);
    analyzer.Position = Half;
    Assert.Equal(Half, analyzer.Position);
    analyzer.Play();
    WaitFor(() => analyzer.Position > Half);
    analyzer.Pause();
    analyzer.Position = Half;
    Assert.Equal(Half, analyzer.Position);
    analyzer.Stop();
    Stopwatch watch = Stopwatch.StartNew();
    analyzer.Play();
    // Seeking while playing moves the running playback, so the remaining half second ends well
    // before 0.9 s.
    analyzer.Position = Half;
    WaitFor(() => analyzer.Status == 1);
    Assert.True(watch.Elapsed.TotalSeconds < 0.9, "playback jumped to the half");
  }

  [Fact]
  public void CloseReleasesTheFileAndDisposeTheDocument()
  {
    WaveInputAnalyzer analyzer = new WaveInputAnalyzer(null);
    analyzer.MapFile(Tone);
    analyzer.Play();
    analyzer.Close();
    analyzer.Play();
    // After Close, Play has no file to start: status stays 1 and duration zero.
    Assert.Equal((1, TimeSpan.Zero), (analyzer.Status, analyzer.Duration));
    analyzer.MapFile(Tone);
    Assert.Equal(1.0, analyzer.Duration.TotalSeconds, 3);
    analyzer.Volume = 0.5;
    analyzer.Dispose();
    analyzer.MapFile(Tone);
    analyzer.Play();
    // After Dispose, status reads 0, volume reads 1.0 though 0.5 was set, and MapFile and Play do
    // not throw.
    Assert.Equal((0, TimeSpan.Zero, 1.0), (analyzer.Status, analyzer.Duration, analyzer.Volume));
  }

  [Fact]
  public void SpectrumPeaksInEachChannelsBandWhilePlayingAndIsZeroOtherwise()
  {
    using WaveInputAnalyzer analyzer = new WaveInputAnalyzer(null);
    Assert.All(analyzer.CurrentSpectrum.SelectMany(bands => bands), value => Assert.Equal(0, value));
    analyzer.MapFile(Tone);
    analyzer.Play();
    double[][] spectrum = null;
    WaitFor(() => Loudest((spectrum = analyzer.CurrentSpectrum)[0]) == 5 && Loudest(spectrum[1]) == 9);
    // In each channel only one band exceeds a third of its peak, as a pure tone gives.
    Assert.All(spectrum, bands => Assert.Equal(1, bands.Count(value => value > bands.Max() / 3)));
    analyzer.Stop();
    Assert.All(analyzer.CurrentSpectrum.SelectMany(bands => bands), value => Assert.Equal(0, value));
  }

  [Fact]
  public void VolumeScalesWhatIsSentToTheOutput()
  {
    using WaveInputAnalyzer analyzer = new WaveInputAnalyzer(null);
    analyzer.MapFile(Tone);
    analyzer.Volume = 0.5;
    Assert.Equal(0.5, analyzer.Volume);
    analyzer.Play();
    WaitFor(() => analyzer.Position.TotalSeconds > 0.3);
    double half = analyzer.CurrentSpectrum[0][5];
    TimeSpan set = analyzer.Position;
    analyzer.Volume = 1;
    WaitFor(() => analyzer.Position.TotalSeconds > set.TotalSeconds + 0.1);
    // FFT magnitude scales linearly with amplitude, so raising volume from 0.5 to 1 should about
    // double band 5.
    Assert.InRange(analyzer.CurrentSpectrum[0][5] / half, 1.8, 2.2);
  }
}
