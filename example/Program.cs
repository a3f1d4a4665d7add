/*
 * Parses the output path, frame rate, width, height and image files from the command line, reports
 * the writer's progress, completion and errors on the console, and starts the run, with Ctrl+C
 * turned into a request to cancel that run.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Example
{
    internal static class Program
    {
        // The run's thread keeps the program alive until the run ends.
        private static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("Usage: mono Example.exe OUTPUT.avi FRAMERATE WIDTH HEIGHT IMAGE...");
                Environment.Exit(2);
            }

            var avi = new SoldaVia.SoldaVia();
            avi.setmessage("Video written to " + args[0]);
            avi.AviProgress += (value, maximum) => Console.WriteLine("Frame " + value + " of " + maximum);
            avi.AviFinished += () => Console.WriteLine("Video written: " + args[0]);
            avi.AviError += ex => Console.Error.WriteLine("Error: " + ex.Message);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps Ctrl+C from ending the process, so the writer stops the run
                // itself.
                e.Cancel = true;
                avi.Cancel();
            };
            Image[] images = args.Skip(4).Select(Image.FromFile).ToArray();
            avi.CreateAVIFile(images, int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]), args[0]);
        }
    }
}
