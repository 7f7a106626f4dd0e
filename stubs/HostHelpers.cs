// Stand-in for the host application's helper libraries (Nero.Library, Nero.Framework.SmmBasics.Helper,
// Elnolin.Sdk), which cannot be had here: tracing, locks, settings and the flags shared between processes,
// all kept within this process.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Nero.Library
{
    public sealed class MHStackTrace
    {
        public static MHStackTrace Instance { get; } = new MHStackTrace();

        public void Trace(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
}

namespace Nero.Library.Helper
{
    public static class SimpleTaskThreadPool
    {
        public static bool IsApplicationClosing { get; set; }

        public static void WaitDispatchOperationOrAppClosing(System.Threading.Tasks.Task operation)
        {
            while (!operation.Wait(100) && !IsApplicationClosing)
            {
            }
        }
    }
}

namespace Nero.Library.Utility
{
    public static class StringExtensions
    {
        public static string Last7Chars(this string value)
        {
            return value.Substring(value.Length - 7);
        }

        public static string NormalizeToFileSystemPath(this string path)
        {
            return Path.GetFullPath(path);
        }
    }
}

namespace Nero.Library.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Reports an object that reached its finalizer without being disposed.
        /// </summary>
        public static void ObjectNotDisposedError(this object value)
        {
            Trace.WriteLine(value.GetType().FullName + " was not disposed.");
        }
    }
}

namespace Nero.Framework.SmmBasics.Helper
{
    /// <summary>
    /// Reader-writer lock; this stand-in locks within the process only, so the name and scope are not used.
    /// </summary>
    public sealed class NamedMultiReaderSingleWriter : IDisposable
    {
        private readonly ReaderWriterLockSlim rwlock = new ReaderWriterLockSlim();

        public NamedMultiReaderSingleWriter(string name, bool global)
        {
        }

        public void EnterReader()
        {
            this.rwlock.EnterReadLock();
        }

        public void LeaveReader()
        {
            this.rwlock.ExitReadLock();
        }

        public void EnterWriter()
        {
            this.rwlock.EnterWriteLock();
        }

        public void LeaveWriter()
        {
            this.rwlock.ExitWriteLock();
        }

        public void Dispose()
        {
            this.rwlock.Dispose();
        }
    }
}

namespace Elnolin.Sdk.Properties
{
    public sealed class CommonSettings
    {
        public static CommonSettings Instance { get; } = new CommonSettings();

        public bool IsMulticoreSupport { get; set; } = true;
    }
}

namespace Elnolin.Sdk.Helper
{
    /// <summary>
    /// Tells other views of the face store that thumbnails changed.
    /// </summary>
    public sealed class DataSharedHelper
    {
        private volatile bool isThumbnailChanged;

        public static DataSharedHelper Instance { get; } = new DataSharedHelper();

        public bool IsThumbnailChanged
        {
            get { return this.isThumbnailChanged; }
        }

        /// <summary>
        /// Nothing is shared outside this process, so there is nothing to release.
        /// </summary>
        public static void Close()
        {
        }

        public void OnThumbnailChanged(bool changed)
        {
            this.isThumbnailChanged = changed;
        }
    }
}
