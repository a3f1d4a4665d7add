// Stand-in for avilib, the Windows-only library (Video for Windows) that SoldaVia writes through.
// It writes a plain uncompressed AVI file: one video stream of bottom-up 24-bit DIB frames and an index.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace avilib
{
    public class AviWriter
    {
        // Offset of the 'movi' list's type in the file; the index counts from there.
        private const int MoviStart = 220;
        private BinaryWriter file;
        private Bitmap bitmap;
        private int rate;
        private int width;
        private int height;
        private int frameSize;
        private readonly List<int> offsets = new List<int>();

        public Bitmap Open(string fileName, uint frameRate, int width, int height)
        {
            rate = (int)frameRate;
            this.width = width;
            this.height = height;
            frameSize = (width * 3 + 3) / 4 * 4 * height;
            offsets.Clear();
            file = new BinaryWriter(File.Create(fileName));
            WriteHeaders(0, 0);
            bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            return bitmap;
        }

        /// <summary>Stores the bitmap's rows as they lie in memory, top row first, as the bottom-up DIB frame.</summary>
        public void AddFrame()
        {
            byte[] pixels = new byte[frameSize];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Marshal.Copy(data.Scan0, pixels, 0, frameSize);
            bitmap.UnlockBits(data);
            offsets.Add((int)file.BaseStream.Position - MoviStart);
            Chunk("00db", frameSize);
            file.Write(pixels);
        }

        public void Close()
        {
            int moviEnd = (int)file.BaseStream.Position;
            Chunk("idx1", offsets.Count * 16);
            foreach (int offset in offsets)
            {
                FourCC("00db");
                Ints(0x10, offset, frameSize); // AVIIF_KEYFRAME
            }

            int end = (int)file.BaseStream.Position;
            file.Seek(0, SeekOrigin.Begin);
            WriteHeaders(end - 8, moviEnd - MoviStart);
            file.Close();
        }

        private void WriteHeaders(int riffSize, int moviSize)
        {
            int frames = offsets.Count;
            Chunk("RIFF", riffSize);
            FourCC("AVI ");
            Chunk("LIST", 192);
            FourCC("hdrl");
            Chunk("avih", 56);
            // AVIF_HASINDEX, one stream, then four reserved values.
            Ints(1000000 / rate, frameSize * rate, 0, 0x10, frames, 0, 1, frameSize, width, height, 0, 0, 0, 0);
            Chunk("LIST", 116);
            FourCC("strl");
            Chunk("strh", 56);
            FourCC("vids");
            FourCC("DIB ");
            // Flags, priority and language, initial frames, scale, rate, start, length, buffer size, quality, sample size.
            Ints(0, 0, 0, 1, rate, 0, frames, frameSize, -1, 0);
            Ints(0, width | height << 16);
            Chunk("strf", 40);
            // BITMAPINFOHEADER: positive height for bottom-up rows, one plane and 24 bits, no compression.
            Ints(40, width, height, 1 | 24 << 16, 0, frameSize, 0, 0, 0, 0);
            Chunk("LIST", moviSize);
            FourCC("movi");
        }

        private void Chunk(string fourCC, int size)
        {
            FourCC(fourCC);
            file.Write(size);
        }

        private void FourCC(string fourCC)
        {
            file.Write(Encoding.ASCII.GetBytes(fourCC));
        }

        private void Ints(params int[] values)
        {
            foreach (int value in values)
            {
                file.Write(value);
            }
        }
    }
}
