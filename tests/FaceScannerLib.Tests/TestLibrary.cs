/*
 * Provides the helpers the scan tests share. Each run gets a fresh temporary folder, which is set
 * as the local library's face root, so the face store files are created there. Photos are drawn as
 * PNG files into the same folder and imported. Every library read and write goes through Invoke on
 * the library's dispatcher, and each helper reads its captured result only after Invoke returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Elnolin.Plugin.FaceScannerLib;
using Nero.Framework.SmmBasics;
using Nero.Framework.SmmContracts.MediaLibrary;
using Nero.MediaLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FaceScannerLib.Tests
{
    /// <summary>
    /// The library stand-in that the plug-in reads, with its face store in a temporary folder, and photos
    /// drawn into that folder.
    /// </summary>
    internal static class TestLibrary
    {
        /// <summary>
        /// The static constructor runs before any member of this class is first used, and this
        /// initializer runs before the constructor body. The folder therefore exists when it is set
        /// as the face root.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FaceScannerLib.Tests", Guid.NewGuid().ToString("N"))).FullName;

        static TestLibrary()
        {
            MediaLibraries.LocalLibrary.FaceRootFolder = Folder;
        }

        /// <summary>
        /// A 100x60 white image with the blocks filled in black, grey 100 and grey 200, in that order.
        /// </summary>
        public static string Draw(params Rectangle[] blocks)
        {
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(100, 60))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                // Fill colours are i*100 for each channel: 0, 100 and 200. A fourth block would
                // ask for 300, which Color.FromArgb rejects with an ArgumentException, so at most
                // three blocks can be drawn.
                for (var i = 0; i < blocks.Length; i++)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(i * 100, i * 100, i * 100)))
                    {
                        graphics.FillRectangle(brush, blocks[i]);
                    }
                }

                bitmap.Save(path, ImageFormat.Png);
            }

            return path;
        }

        public static void Invoke(Action<LibraryDatabase> action)
        {
            MediaLibraries.LocalLibrary.Invoke(action, DispatcherPriority.Normal);
        }

        public static long Import(string path)
        {
            long key = 0;
            Invoke(mediaLibrary => key = mediaLibrary.ImportPhoto(path));
            return key;
        }

        public static List<Nero.MediaLibrary.Model.Face> Faces(long photoKey)
        {
            List<Nero.MediaLibrary.Model.Face> faces = null;
            // A key of 0 disables the filter and returns every face in the library.
            Invoke(mediaLibrary => faces = mediaLibrary.Entities.Face.Where(item => photoKey == 0 || item.FKFile == photoKey).ToList());
            return faces;
        }

        public static bool IsScanned(long photoKey)
        {
            var scanned = false;
            // Single throws if the photo has no scan-state row or has more than one.
            Invoke(mediaLibrary => scanned = mediaLibrary.Entities.MediaFaceState.Single(item => item.FKMedia == photoKey).FaceState == (int)MediaFaceState.Scanned);
            return scanned;
        }

        public static void SetUnscanned(long photoKey)
        {
            Invoke(mediaLibrary => mediaLibrary.Entities.MediaFaceState.Single(item => item.FKMedia == photoKey).FaceState = (int)MediaFaceState.UnScanned);
        }

        /// <summary>
        /// Starts a scan as the host does and waits for its end.
        /// </summary>
        public static FaceDetector Scan()
        {
            var detector = new FaceDetector();
            detector.Start();
            WaitForScan(detector);
            return detector;
        }

        public static void WaitForScan(FaceDetector detector)
        {
            // The wait ends when the scheduler is idle, or fails after 120 seconds. The detector
            // clears ScanTask once its scan is over, and the test asserts that it is null.
            Assert.True(TaskScheduler.Instance.WaitIdle(120000));
            Assert.Null(detector.ScanTask);
        }
    }
}
