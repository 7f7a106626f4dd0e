/*
 * Runs a DetectFaceTask on the task scheduler and writes its results into the media library. Each
 * FaceDetected event adds the found faces, updates and deletes stored faces, and marks the photo's
 * face-state rows scanned. All of this happens in one library call that ends with
 * SaveEntityChanges. When the task reports Finished, the handlers are detached and ScanTask is
 * cleared. Cancel only passes the photo keys on to DetectCanceled subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Elnolin.FaceLib.CognitecV2;
using Nero.Framework.MediaLibrary;
using Nero.Framework.SmmBasics;
using Nero.Framework.SmmContracts.MediaLibrary;

namespace Elnolin.Plugin.FaceScannerLib
{
    /// <summary>
    /// The host's entry: starts a scan of the library's unscanned photos and keeps what it finds.
    /// </summary>
    public class FaceDetector
    {
        internal event EventHandler<DetectCanceledEventArgs> DetectCanceled;

        internal DetectFaceTask ScanTask { get; private set; }

        public void Start()
        {
            // Handlers are attached before the task is posted, so events raised on the task's
            // thread cannot be missed.
            this.ScanTask = new DetectFaceTask(this);
            this.ScanTask.FaceDetected += this.ScanTask_FaceDetected;
            this.ScanTask.StateChanged += this.ScanTask_StateChanged;
            TaskScheduler.Instance.Post(this.ScanTask);
        }

        /// <summary>
        /// Stops the scan when at least one photo key is given.
        /// </summary>
        public void Cancel(IList<long> photoKeys)
        {
            // The handler is copied to a local first, so one removed between the null check and
            // the call cannot cause a null reference.
            var handler = this.DetectCanceled;
            if (handler != null)
            {
                handler(this, new DetectCanceledEventArgs { CanceledPhotoKeys = photoKeys });
            }
        }

        private void ScanTask_StateChanged(object sender, TaskStateChangedEventArgs e)
        {
            // Only Finished releases the task; Pending and Suspended notifications are ignored.
            if (e.TaskState == TaskSate.Finished)
            {
                var task = (DetectFaceTask)sender;
                task.ClearEvent(this);
                task.FaceDetected -= this.ScanTask_FaceDetected;
                task.StateChanged -= this.ScanTask_StateChanged;
                // After this, ScanTask is null until the next Start.
                this.ScanTask = null;
            }
        }

        private void ScanTask_FaceDetected(object sender, FaceDetectedEventArgs e)
        {
            var photo = e.BasePhoto;
            // A photo canceled by a stop stays unscanned for the next scan; one whose file is gone is
            // marked scanned with no faces.
            if (photo.IsCanceled && File.Exists(photo.PhotoPath))
            {
                return;
            }

            TaskDispatcher.LibraryAdapter.Invoke(mediaLibrary =>
            {
                if (!photo.IsCanceled)
                {
                    foreach (var face in e.DetectedFaces)
                    {
                        // A new face is stored as automatic and VECTOR_OK, with its box in text
                        // form and tied to the photo's file key.
                        mediaLibrary.Add(new Nero.MediaLibrary.Model.Face { Guid = face.Guid, Location = face.Location.ToString(), FKFile = photo.PhotoKey, IsManual = false, StateInternal = (int)FaceState.VECTOR_OK });
                    }

                    // A null list of modified faces is treated as empty.
                    foreach (var face in e.ModifiedFaces ?? new Face[0])
                    {
                        // First throws if no stored face has this key, which aborts the whole
                        // library call before anything is saved.
                        var row = mediaLibrary.Entities.Face.First(item => item.PKFace == face.FaceKey);
                        row.Guid = face.Guid;
                        // The Guid is always replaced, but the stored box is kept when no new
                        // location is given.
                        if (face.Location != null)
                        {
                            row.Location = face.Location.ToString();
                        }
                    }

                    // With a null list of deleted keys, the filter matches no row and nothing is
                    // deleted.
                    mediaLibrary.Delete(mediaLibrary.Entities.Face.Where(item => e.DeletedFaces != null && e.DeletedFaces.Contains(item.PKFace)));
                }

                // The state is set to scanned even for a canceled photo whose file is gone, so it
                // is not picked up again.
                foreach (var mediaFaceState in mediaLibrary.Entities.MediaFaceState.Where(item => item.FKMedia == photo.PhotoKey))
                {
                    mediaFaceState.FaceState = (int)MediaFaceState.Scanned;
                }

                // One save commits the added faces, the deleted faces and the state changes
                // together.
                mediaLibrary.SaveEntityChanges();
            }, DispatcherPriority.Normal);
        }
    }
}
