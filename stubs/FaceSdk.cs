// Stand-in for the face recognition SDK (Elnolin.FaceLib.CognitecV2), which cannot be had here and which
// no served package replaces. Its plain engine takes each connected block of pixels whose colour differs
// from the image's top-left pixel for a face.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Elnolin.FaceLib.CognitecV2
{
    public enum FaceState
    {
        VECTOR_OK,
        VERIFIED,
        USER_SET_POSITION,
        INITIAL_POSITION,
    }

    public class Face
    {
        public long FaceKey { get; set; }

        public string Guid { get; set; }

        public FaceLocation Location { get; set; }
    }

    /// <summary>
    /// A face's box in its photo, stored as "left,top,width,height".
    /// </summary>
    public class FaceLocation
    {
        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public static FaceLocation Parse(string text)
        {
            var values = text.Split(',').Select(int.Parse).ToArray();
            return new FaceLocation { Left = values[0], Top = values[1], Width = values[2], Height = values[3] };
        }

        /// <summary>
        /// True when the box lies inside a photo of the given size.
        /// </summary>
        public static bool CheckLocationRange(FaceLocation location, int width, int height)
        {
            return location.Left >= 0 && location.Top >= 0
                && location.Left + location.Width <= width && location.Top + location.Height <= height;
        }

        public bool IsOverlapWith(FaceLocation other)
        {
            return this.Left < other.Left + other.Width && other.Left < this.Left + this.Width
                && this.Top < other.Top + other.Height && other.Top < this.Top + this.Height;
        }

        public override string ToString()
        {
            return string.Join(",", this.Left, this.Top, this.Width, this.Height);
        }
    }

    public class FoundFace
    {
        public FaceLocation Location { get; set; }

        /// <summary>
        /// The face scaled to 8x8 grey values.
        /// </summary>
        public byte[] Template { get; set; }

        /// <summary>
        /// The face as PNG.
        /// </summary>
        public byte[] Thumbnail { get; set; }
    }

    public static class FaceEngine
    {
        public static IList<FoundFace> FindFaces(string path)
        {
            var faces = new List<FoundFace>();
            using (var bitmap = new Bitmap(path))
            {
                var background = bitmap.GetPixel(0, 0).ToArgb();
                var seen = new bool[bitmap.Width, bitmap.Height];
                Func<int, int, bool> isFacePixel = (x, y) => x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height
                    && !seen[x, y] && bitmap.GetPixel(x, y).ToArgb() != background;
                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        if (isFacePixel(x, y))
                        {
                            faces.Add(Cut(bitmap, FillBlock(x, y, seen, isFacePixel)));
                        }
                    }
                }
            }

            return faces;
        }

        /// <summary>
        /// 1 for equal templates, down to 0 for templates as far apart as they can be.
        /// </summary>
        public static double Compare(byte[] template1, byte[] template2)
        {
            return 1 - (template1.Zip(template2, (value1, value2) => Math.Abs(value1 - value2)).Average() / 255);
        }

        /// <summary>
        /// Marks the block that holds the pixel as seen and returns its bounds.
        /// </summary>
        private static Rectangle FillBlock(int x, int y, bool[,] seen, Func<int, int, bool> isFacePixel)
        {
            int left = x, top = y, right = x, bottom = y;
            var pending = new Stack<Point>();
            seen[x, y] = true;
            pending.Push(new Point(x, y));
            while (pending.Count > 0)
            {
                var point = pending.Pop();
                left = Math.Min(left, point.X);
                top = Math.Min(top, point.Y);
                right = Math.Max(right, point.X);
                bottom = Math.Max(bottom, point.Y);
                foreach (var next in new[] { new Point(point.X + 1, point.Y), new Point(point.X - 1, point.Y), new Point(point.X, point.Y + 1), new Point(point.X, point.Y - 1) })
                {
                    if (isFacePixel(next.X, next.Y))
                    {
                        seen[next.X, next.Y] = true;
                        pending.Push(next);
                    }
                }
            }

            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        private static FoundFace Cut(Bitmap bitmap, Rectangle bounds)
        {
            using (var block = bitmap.Clone(bounds, PixelFormat.Format32bppArgb))
            using (var small = new Bitmap(block, 8, 8))
            using (var thumbnail = new MemoryStream())
            {
                block.Save(thumbnail, ImageFormat.Png);
                var template = new byte[64];
                for (var i = 0; i < template.Length; i++)
                {
                    var pixel = small.GetPixel(i % 8, i / 8);
                    template[i] = (byte)((pixel.R + pixel.G + pixel.B) / 3);
                }

                return new FoundFace
                {
                    Location = new FaceLocation { Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height },
                    Template = template,
                    Thumbnail = thumbnail.ToArray(),
                };
            }
        }
    }
}
