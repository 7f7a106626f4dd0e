using System;
using System.IO;
using Nero.Framework.SmmContracts.MediaLibrary;
using MediaFaceStateRow = Nero.MediaLibrary.Model.MediaFaceState;

namespace Elnolin.Plugin.FaceScannerLib
{
    internal sealed partial class DetectFaceTask
    {
        /// <summary>
        /// Active photo rows unscanned in both state columns, as the progress count in QueryImages reads.
        /// </summary>
        private bool DoDetectFilter(MediaFaceStateRow mediaFaceState)
        {
            return mediaFaceState.IsActive
                && mediaFaceState.MediaKind == MediaKind.Photo.ToString()
                && mediaFaceState.FaceState == (int)MediaFaceState.UnScanned
                && mediaFaceState.PendingFaceState == (int)MediaFaceState.UnScanned;
        }

        private bool IsFileModified(string path, DateTime modificationTime)
        {
            return File.GetLastWriteTime(path) != modificationTime;
        }
    }
}
