/*
 * Takes the image files of the first folder into the shared library and runs a face scan over
 * them. It then prints each file's face count, and for each face its key, box and thumbnail size.
 * Face data go under the second folder, which is created if missing. The program blocks until
 * every scheduled task has ended before it reads any results. It exits with 2 on wrong usage and
 * with 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Elnolin.Plugin.FaceScannerLib;
using Nero.Framework.SmmBasics;
using Nero.MediaLibrary;

namespace ScanFaces
{
    /// <summary>
    /// Does the host's part: takes the image files of a folder into the library, scans them for faces and
    /// prints what was found.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Anything other than exactly two arguments prints the usage line to standard error
            // and exits with code 2.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono ScanFaces.exe PHOTO_FOLDER FACE_FOLDER");
                return 2;
            }

            var library = MediaLibraries.LocalLibrary;
            // CreateDirectory returns the folder whether or not it already existed, so its full
            // path can always be stored as the face root.
            library.FaceRootFolder = Directory.CreateDirectory(args[1]).FullName;
            var extensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
            // Extensions are lower-cased before the check, so "A.JPG" is taken; sorting by path
            // makes the import order the same on every run.
            foreach (var path in Directory.GetFiles(args[0]).Where(path => extensions.Contains(Path.GetExtension(path).ToLowerInvariant())).OrderBy(path => path))
            {
                library.Invoke(mediaLibrary => mediaLibrary.ImportPhoto(Path.GetFullPath(path)), DispatcherPriority.Normal);
            }

            // The scan runs on the scheduler's own thread, so Start returns at once.
            new FaceDetector().Start();
            // Waiting without a time limit ensures every posted task has ended before the library
            // is read below.
            TaskScheduler.Instance.WaitIdle(Timeout.Infinite);

            library.Invoke(mediaLibrary =>
            {
                foreach (var file in mediaLibrary.Entities.File)
                {
                    var faces = mediaLibrary.Entities.Face.Where(face => face.FKFile == file.PKFile).ToList();
                    Console.WriteLine("{0}: {1} face(s)", Path.GetFileName(file.Path), faces.Count);
                    foreach (var face in faces)
                    {
                        // A face without a stored thumbnail yields null here, which the next line
                        // prints as 0 bytes.
                        using (var thumbnail = FaceThumbnailProvider.Instance.GetThumbnailStream(face.Guid))
                        {
                            Console.WriteLine("  {0} at {1}, thumbnail {2} bytes", face.Guid, face.Location, thumbnail == null ? 0 : thumbnail.Length);
                        }
                    }
                }
            }, DispatcherPriority.Normal);
            // The provider is disposed only after every thumbnail above has been read.
            FaceThumbnailProvider.Instance.Dispose();
            return 0;
        }
    }
}
