// Stand-in for the host application's media-library database and its adapters, which cannot be had here:
// an in-memory library of the rows the plug-in reads, reached one caller at a time.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Nero.Framework.SmmContracts.MediaLibrary;
using Nero.MediaLibrary;

namespace Nero.MediaLibrary.Model
{
    public class LibraryEntities
    {
        public List<MediaFaceState> MediaFaceState { get; } = new List<MediaFaceState>();

        public List<File> File { get; } = new List<File>();

        public List<Face> Face { get; } = new List<Face>();

        public List<Photo> Photo { get; } = new List<Photo>();
    }

    public class MediaFaceState
    {
        public long FKMedia { get; set; }

        public string FileGuid { get; set; }

        public string MediaKind { get; set; }

        public bool IsActive { get; set; }

        public int FaceState { get; set; }

        public int PendingFaceState { get; set; }
    }

    public class File
    {
        public long PKFile { get; set; }

        public string Path { get; set; }

        public DateTime ModificationTime { get; set; }

        public FileType FileType { get; set; }

        public FileHash Hash { get; set; }
    }

    public class FileType
    {
        public string Extension { get; set; }
    }

    public class FileHash
    {
        public string FileSha1 { get; set; }
    }

    public class Face
    {
        public long PKFace { get; set; }

        public long FKFile { get; set; }

        public string Guid { get; set; }

        public string Location { get; set; }

        public bool? IsManual { get; set; }

        public int StateInternal { get; set; }
    }

    public class Photo
    {
        public long FKFile { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }
    }
}

namespace Nero.MediaLibrary
{
    /// <summary>
    /// The library's rows. Added and deleted faces take effect when SaveEntityChanges is called.
    /// </summary>
    public sealed class LibraryDatabase
    {
        private readonly List<Model.Face> addedFaces = new List<Model.Face>();
        private readonly List<Model.Face> deletedFaces = new List<Model.Face>();
        private long lastKey;

        public Model.LibraryEntities Entities { get; } = new Model.LibraryEntities();

        public Model.LibraryEntities EntitiesReadonly
        {
            get { return this.Entities; }
        }

        public void Add(Model.Face face)
        {
            this.addedFaces.Add(face);
        }

        public void Delete(IEnumerable<Model.Face> faces)
        {
            this.deletedFaces.AddRange(faces.ToList());
        }

        public void SaveEntityChanges()
        {
            foreach (var face in this.addedFaces)
            {
                face.PKFace = ++this.lastKey;
                this.Entities.Face.Add(face);
            }

            this.Entities.Face.RemoveAll(this.deletedFaces.Contains);
            this.addedFaces.Clear();
            this.deletedFaces.Clear();
        }

        /// <summary>
        /// Takes an image file into the library as an unscanned photo and returns its file key.
        /// </summary>
        public long ImportPhoto(string path)
        {
            var key = ++this.lastKey;
            var fileGuid = Guid.NewGuid().ToString();
            using (var image = Image.FromFile(path))
            {
                this.Entities.Photo.Add(new Model.Photo { FKFile = key, Width = image.Width, Height = image.Height });
            }

            this.Entities.File.Add(new Model.File
            {
                PKFile = key,
                Path = path,
                ModificationTime = System.IO.File.GetLastWriteTime(path),
                FileType = new Model.FileType { Extension = Path.GetExtension(path) },
                Hash = new Model.FileHash { FileSha1 = fileGuid },
            });
            this.Entities.MediaFaceState.Add(new Model.MediaFaceState
            {
                FKMedia = key,
                FileGuid = fileGuid,
                MediaKind = MediaKind.Photo.ToString(),
                IsActive = true,
                FaceState = (int)MediaFaceState.UnScanned,
                PendingFaceState = (int)MediaFaceState.UnScanned,
            });
            return key;
        }
    }

    /// <summary>
    /// Hands the library to one caller at a time, on the caller's thread or, with BeginInvoke, on a pool thread.
    /// </summary>
    public sealed class LibraryAdapter
    {
        private readonly LibraryDatabase database = new LibraryDatabase();

        public string FaceRootFolder { get; set; }

        public string GetFaceRootFolder()
        {
            return this.FaceRootFolder;
        }

        public System.Threading.Tasks.Task BeginInvoke(Action<LibraryDatabase> action)
        {
            return System.Threading.Tasks.Task.Run(() => this.Invoke(action, DispatcherPriority.Normal));
        }

        public void Invoke(Action<LibraryDatabase> action, DispatcherPriority priority)
        {
            lock (this.database)
            {
                action(this.database);
            }
        }
    }

    public static class MediaLibraries
    {
        public static LibraryAdapter LocalLibrary { get; } = new LibraryAdapter();
    }

    public static class QueryExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// Related rows are always loaded in memory, so there is nothing more to include.
        /// </summary>
        public static IEnumerable<T> Include<T, TProperty>(this IEnumerable<T> source, Func<T, TProperty> path)
        {
            return source;
        }
    }
}

namespace Nero.Framework.MediaLibrary
{
    public static class TaskDispatcher
    {
        public static LibraryAdapter LibraryAdapter
        {
            get { return MediaLibraries.LocalLibrary; }
        }
    }
}

namespace Nero.Framework.MediaLibrary.Helper
{
    public static class MediaItemMapper
    {
        /// <summary>
        /// Puts photos whose scan never finished back to unscanned and returns how many there were.
        /// </summary>
        public static int CleanupMediaFaceState(LibraryDatabase mediaLibrary, Action<IDbCommand> setupCommand)
        {
            using (var command = new SqlCommand())
            {
                setupCommand(command);
            }

            var unfinished = mediaLibrary.Entities.MediaFaceState
                .Where(item => item.FaceState == (int)MediaFaceState.UnScanned && item.PendingFaceState != (int)MediaFaceState.UnScanned)
                .ToList();
            unfinished.ForEach(item => item.PendingFaceState = (int)MediaFaceState.UnScanned);
            return unfinished.Count;
        }
    }

    public sealed class FileKeyHelper
    {
        public static FileKeyHelper Instance { get; } = new FileKeyHelper();

        /// <summary>
        /// Lets the host take the file in again: its stored modification time is read anew from disk.
        /// </summary>
        public void CompleteRemove(Guid fileKey)
        {
            MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
            {
                foreach (var file in mediaLibrary.Entities.File.Where(item => item.Hash.FileSha1 == fileKey.ToString()))
                {
                    file.ModificationTime = File.GetLastWriteTime(file.Path);
                }
            }, DispatcherPriority.Normal);
        }
    }
}

namespace Nero.Framework.SmmContracts.MediaLibrary
{
    public enum MediaFaceState
    {
        UnScanned,
        Scanned,
    }

    public enum MediaKind
    {
        Photo,
    }
}

namespace Nero.Medialib.VObjectResolver.FaceRecognition
{
    public class Photo
    {
        public long PhotoKey { get; set; }

        public string PhotoPath { get; set; }

        public string PhotoFileType { get; set; }

        public DateTime ModificationTime { get; set; }

        public string FileSha1 { get; set; }

        public bool IsCanceled { get; set; }

        /// <summary>
        /// The photo's row in the library.
        /// </summary>
        public Nero.MediaLibrary.Model.Photo PhotoEntity
        {
            get
            {
                Nero.MediaLibrary.Model.Photo entity = null;
                MediaLibraries.LocalLibrary.Invoke(mediaLibrary => entity = mediaLibrary.Entities.Photo.First(item => item.FKFile == this.PhotoKey), DispatcherPriority.Normal);
                return entity;
            }
        }
    }
}
