/*
 * Writes an array of images into an AVI file on a background thread and reports progress,
 * completion and errors through events. CreateAVIFile copies the frames, rate, size and path into
 * fields and starts a thread running go, which reads those fields. go draws each image onto the
 * writer's bitmap and adds it as a frame. Cancel aborts the latest thread, and go's catch then
 * closes the writer and raises AviError.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using avilib;

namespace SoldaVia
{
    public class SoldaVia
    {
        private Thread thread;
        /// <summary>
        /// CreateAVIFile overwrites these defaults before go starts, so go always uses the caller's
        /// values.
        /// </summary>
        private int frameRate;
        private int w;
        private int h;
        private string Pfad;
        private Image[] images;
        /// <summary>
        /// Shown in the message box after a successful run. setmessage changes it.
        /// </summary>
        private string msg;
        private AviErrorEventHandler AviErrorEvent;
        private AviFinishedEventHandler AviFinishedEvent;
        private AviProgressEventHandler AviProgressEvent;

        public SoldaVia()
        {
            frameRate = 10;
            w = 32;
            h = 32;
            msg = "Video created!";
        }

        /// <summary>
        /// With no argument, this restores the constructor's text.
        /// </summary>
        public void setmessage(string message = "Video created!")
        {
            msg = message;
        }

        public void CreateAVIFile(Image[] images, int FrameRate, int width, int height, string path)
        {
            this.images = images;
            frameRate = FrameRate;
            w = width;
            h = height;
            Pfad = path;
            // Each call starts a new thread and replaces the stored one, so Cancel only aborts the most
            // recent run.
            thread = new Thread(go);
            thread.Start();
        }

        /// <summary>
        /// If no run has started, thread is null. The resulting exception is caught and cleared, so
        /// the call does nothing.
        /// </summary>
        public void Cancel()
        {
            try
            {
                thread.Abort();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void go()
        {
            AviWriter writer = null;
            Graphics g = null;
            try
            {
                // A negative frame rate throws OverflowException here. writer is still null then,
                // so writer.Close in the catch throws again, and the inner catch swallows that.
                uint rate = Convert.ToUInt32(frameRate);

                writer = new AviWriter();
                // Open returns the bitmap that AddFrame reads, so every frame is drawn through g
                // onto it.
                Bitmap bitmap = writer.Open(Pfad, rate, w, h);
                g = Graphics.FromImage(bitmap);

                for (int i = 0; i < images.Length; i++)
                {
                    // Raised before the frame is drawn, with the last index as maximum. For
                    // example, 5 images report (0,4) through (4,4). An empty array reports nothing
                    // but still closes the writer and raises AviFinished.
                    AviProgressEvent?.Invoke(i, images.Length - 1);
                    // Clearing to black keeps the previous frame's pixels from showing through
                    // images that are smaller than the frame or transparent.
                    g.Clear(Color.Black);
                    // Drawn flipped top to bottom, as the writer stores the frame's rows bottom-up.
                    g.DrawImage(images[i], new[] { new Point(0, h), new Point(w, h), new Point(0, 0) });
                    writer.AddFrame();
                }

                g.Dispose();
                writer.Close();
                AviFinishedEvent?.Invoke();
                // Runs on the worker thread, which blocks until the box is dismissed.
                MessageBox.Show(msg, "Selleren AVI Creator", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Also reached when Cancel aborts the thread.
                ProjectData.SetProjectError(ex);
                try
                {
                    // g is null if the failure came before the Graphics was created.
                    g?.Dispose();
                    writer.Close();
                }
                catch (Exception ex2)
                {
                    // Objekt existiert nicht mehr. Da Thread halt früher gestoppt wurde als Projekt geschlossen wurde.
                    ProjectData.SetProjectError(ex2);
                    ProjectData.ClearProjectError();
                }
                finally
                {
                    // Mono raises a caught abort again when this try is left, so the event is raised here.
                    AviErrorEvent?.Invoke(ex);
                }

                ProjectData.ClearProjectError();
            }
        }

        public event AviErrorEventHandler AviError
        {
            // The accessors are synchronized, but the events are raised on the worker thread, so
            // handlers that touch WinForms controls must marshal to the UI thread.
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            add
            {
                AviErrorEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            remove
            {
                AviErrorEvent -= value;
            }
        }

        public event AviFinishedEventHandler AviFinished
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            add
            {
                AviFinishedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            remove
            {
                AviFinishedEvent -= value;
            }
        }

        public event AviProgressEventHandler AviProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            add
            {
                AviProgressEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            remove
            {
                AviProgressEvent -= value;
            }
        }

        public delegate void AviErrorEventHandler(Exception ex);

        public delegate void AviFinishedEventHandler();

        /// <summary>
        /// value is the current frame index, and maximum is images.Length - 1.
        /// </summary>
        public delegate void AviProgressEventHandler(int value, int maximum);
    }
}
