/*
 * Drives the video writer end to end: the constructor subscribes to its progress, finish and error
 * events, each run writes a temporary file, and the tests wait on those events before checking the
 * written bytes or the reported exception. The events are manual-reset, so they stay set until
 * cleared before the next run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Avi = SoldaVia.SoldaVia;

public class SoldaViaTests : IDisposable
{
    private readonly List<int[]> progress = new List<int[]>();
    private readonly ManualResetEvent finished = new ManualResetEvent(false);
    private readonly ManualResetEvent failed = new ManualResetEvent(false);
    private readonly Avi avi = new Avi();
    private readonly string path = Path.GetTempFileName();
    private Exception error;

    public SoldaViaTests()
    {
        avi.AviProgress += (value, maximum) => progress.Add(new[] { value, maximum });
        avi.AviFinished += () => finished.Set();
        avi.AviError += ex => { error = ex; failed.Set(); };
    }

    public void Dispose() => File.Delete(path);

    private static Bitmap Picture(Color top, Color bottom)
    {
        var picture = new Bitmap(4, 4);
        using (var g = Graphics.FromImage(picture))
        {
            g.Clear(bottom);
            g.FillRectangle(new SolidBrush(top), 0, 0, 4, 2);
        }
        return picture;
    }

    private byte[] Run(Image[] images, int rate)
    {
        progress.Clear();
        finished.Reset();
        failed.Reset();
        avi.CreateAVIFile(images, rate, 4, 4, path);
        // Index 0 means finished fired first; a failure or the 30-second timeout makes WaitAny
        // return something else.
        Assert.Equal(0, WaitHandle.WaitAny(new WaitHandle[] { finished, failed }, 30000));
        byte[] file = File.ReadAllBytes(path);
        // The run waits in its message box; end it there.
        avi.Cancel();
        // Cancel ends the waiting run through AviError, so this waits for failed before the next
        // run reuses the writer.
        Assert.True(failed.WaitOne(30000));
        return file;
    }

    // Blue, green, red of the frame's pixel at row (counted from the bottom, as a DIB stores it).
    private static int Pixel(byte[] file, int frame, int row)
    {
        // Headers end at 224 and each 4×4 frame is an 8-byte chunk header plus 4 rows of 12 bytes;
        // frame 1, row 3 starts at 224 + 56 + 8 + 36 = 324, and its first pixel's blue, green and
        // red bytes are joined into 0xRRGGBB.
        int at = 224 + frame * (8 + 48) + 8 + row * 12;
        return file[at] | file[at + 1] << 8 | file[at + 2] << 16;
    }

    [Fact]
    public void CreateWritesTheImagesUprightAndLeavesThemAsTheyWere()
    {
        var colours = new[] { Color.Red, Color.Blue, Color.Lime };
        var images = new Image[] { Picture(colours[0], colours[1]), Picture(colours[1], colours[2]), Picture(colours[2], colours[0]) };
        byte[] first = Run(images, 5);

        // The maximum stays 2 for three images, so the value runs from 0 to the last index.
        Assert.Equal(new[] { new[] { 0, 2 }, new[] { 1, 2 }, new[] { 2, 2 } }, progress);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(first, 0, 4));
        Assert.Equal(first.Length - 8, BitConverter.ToInt32(first, 4));
        // 48 is the main header's frame count, 64 and 68 its width and height, and 132 the stream
        // header's rate.
        Assert.Equal(3, BitConverter.ToInt32(first, 48));
        Assert.Equal(4, BitConverter.ToInt32(first, 64));
        Assert.Equal(4, BitConverter.ToInt32(first, 68));
        Assert.Equal(5, BitConverter.ToInt32(first, 132));
        for (int i = 0; i < 3; i++)
        {
            // Frame i has colours[i] on top and the next colour below, so the bottom-first row 0
            // must hold the next colour and row 3 colours[i], while the source image keeps
            // colours[i] at its top.
            Assert.Equal(colours[(i + 1) % 3].ToArgb() & 0xFFFFFF, Pixel(first, i, 0));
            Assert.Equal(colours[i].ToArgb() & 0xFFFFFF, Pixel(first, i, 3));
            Assert.Equal(colours[i].ToArgb(), ((Bitmap)images[i]).GetPixel(0, 0).ToArgb());
        }

        byte[] second = Run(images, 10);
        Assert.Equal(10, BitConverter.ToInt32(second, 132));
        // Frames and index, everything after the headers, are the same as the first video's.
        Assert.Equal(first.Skip(224), second.Skip(224));
    }

    [Fact]
    public void CancelEndsTheRunWithAnErrorAndReleasesTheFile()
    {
        // Cancelling from the first progress event stops the run before it can finish.
        avi.AviProgress += (value, maximum) => avi.Cancel();
        avi.CreateAVIFile(new Image[] { Picture(Color.Red, Color.Blue) }, 5, 4, 4, path);
        AssertFailedAndReleased<ThreadAbortException>();
    }

    [Fact]
    public void BadFrameOrRateReachesAviErrorAndReleasesTheFile()
    {
        avi.CreateAVIFile(new Image[] { Picture(Color.Red, Color.Blue), null }, 5, 4, 4, path);
        AssertFailedAndReleased<ArgumentNullException>();
        // Without this reset, the wait below would pass on the first run's signal.
        failed.Reset();
        avi.CreateAVIFile(new Image[] { Picture(Color.Red, Color.Blue) }, -1, 4, 4, path);
        AssertFailedAndReleased<OverflowException>();
    }

    private void AssertFailedAndReleased<T>()
    {
        Assert.True(failed.WaitOne(30000));
        Assert.IsType<T>(error);
        Assert.False(finished.WaitOne(0));
        // FileShare.None throws while any other handle to the file is open, so this proves the
        // failed run closed it.
        new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }
}
