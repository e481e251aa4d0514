/*
 * Console entry point that opens the audio file named by the first argument, or a fixed default
 * path, with a WaveInputAnalyzer and starts playback. It then blocks for console input before
 * stopping and disposing the analyzer.
 */
using System;
using Sylavel.Media.WaveSpectrum;

namespace ConsoleTest
{
	class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
            Program p = new Program();
            p.Run(args);
        }

        private void Run(string[] args)
        {
            // Declared before the try so the finally block can see whether construction succeeded.
            // If the constructor throws, the variable stays null and nothing is stopped.
            WaveInputAnalyzer analyzer = null;
            try
            {
                analyzer = new WaveInputAnalyzer((EventHandler)null);
                analyzer.MapFile(args.Length > 0 ? args[0] : @"C:\Documents and Settings\sample.user\Desktop\test.mp3");
                analyzer.Play();
                Console.WriteLine("Listening...");
                // Blocks until console input arrives, which keeps playback running.
                Console.Read();
            }
            finally
            {
                if (analyzer != null)
                {
                    analyzer.Stop();
                    analyzer.Dispose();
                }
            }
        }

        private DateTime? next;
        private int c;
    }
}
