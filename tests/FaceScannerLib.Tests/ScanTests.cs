/*
 * Tests face scanning end to end. Photos with drawn blocks are imported into the local library, a
 * detector scan runs on the shared task scheduler, and the test waits until the scheduler is idle.
 * The faces then found in the library and the face store are checked. Several tests suspend the
 * scheduler before starting a detector, so that event handlers can be attached to its scan task
 * before any work runs. The scan state of a photo is reset with SetUnscanned to make the next scan
 * process it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Elnolin.FaceLib.CognitecV2;
using Elnolin.Plugin.FaceScannerLib;
using Elnolin.Sdk.Properties;
using Nero.Framework.SmmBasics;
using Xunit;
using static FaceScannerLib.Tests.TestLibrary;

namespace FaceScannerLib.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanStoresFacesAndMarksEveryPhotoScanned()
        {
            // `blank` has no blocks. `gone` is imported and then its file is deleted, so the scan
            // finds nothing to read for it, yet every one of the three photos must still end as
            // scanned.
            var blank = Import(Draw());
            var twoBlocks = Import(Draw(new Rectangle(10, 10, 20, 20), new Rectangle(50, 10, 20, 30)));
            var gonePath = Draw(new Rectangle(10, 10, 5, 5));
            var gone = Import(gonePath);
            File.Delete(gonePath);

            var progress = new List<long>();
            TaskScheduler.Instance.Suspend();
            var detector = new FaceDetector();
            detector.Start();
            detector.ScanTask.DetectProcessing += (sender, e) => progress.Add(e.UndetectedFileCount);
            TaskScheduler.Instance.Resume();
            WaitForScan(detector);

            // The last progress report must show no photos left undetected.
            Assert.Equal(0, progress.Last());
            Assert.Empty(Faces(blank));
            Assert.Empty(Faces(gone));
            var faces = Faces(twoBlocks);
            // Locations are written as "x,y,width,height" of the drawn rectangles, and they are
            // sorted so the detection order does not matter.
            Assert.Equal(new[] { "10,10,20,20", "50,10,20,30" }, faces.Select(face => face.Location).OrderBy(location => location));
            Assert.All(faces, face => Assert.NotNull(FaceThumbnailProvider.Instance.GetThumbnailStream(face.Guid)));
            Assert.All(new[] { blank, twoBlocks, gone }, key => Assert.True(IsScanned(key)));
        }

        [Fact]
        public void RescanReconcilesFoundFacesWithStoredOnes()
        {
            var key = Import(Draw(new Rectangle(10, 10, 20, 20), new Rectangle(50, 10, 20, 20)));
            Scan();
            var matched = Faces(key).Single(face => face.Location == "10,10,20,20");
            var oldGuid = matched.Guid;
            var manual = Faces(key).Single(face => face.Location == "50,10,20,20");
            var stranger = Guid.NewGuid().ToString("N");
            // The stranger face gets a 64-byte template and no thumbnail.
            FaceThumbnailProvider.Instance.AddFaceStream(stranger, null, new MemoryStream(Enumerable.Repeat((byte)200, 64).ToArray()));
            Invoke(mediaLibrary =>
            {
                manual.IsManual = true;
                // The stranger face at 80,40 lies inside the 100x60 photo but matches no drawn
                // block. The manual face at 90,50 with size 20x20 reaches 110,70, beyond the
                // photo's edges.
                mediaLibrary.Add(new Nero.MediaLibrary.Model.Face { FKFile = key, Guid = stranger, Location = "80,40,10,10", IsManual = false, StateInternal = (int)FaceState.VECTOR_OK });
                mediaLibrary.Add(new Nero.MediaLibrary.Model.Face { FKFile = key, Guid = Guid.NewGuid().ToString("N"), Location = "90,50,20,20", IsManual = true, StateInternal = (int)FaceState.VECTOR_OK });
                mediaLibrary.SaveEntityChanges();
            });
            // The photo must be marked unscanned, or the next scan would pass over it.
            SetUnscanned(key);

            Scan();

            // The matching face keeps its key with the new Guid; the manual face inside the photo stays;
            // the face that matches nothing and the manual face outside the photo are deleted.
            var faces = Faces(key);
            Assert.Equal(new[] { matched.PKFace, manual.PKFace }, faces.Select(face => face.PKFace).OrderBy(faceKey => faceKey));
            // `matched` is the entity loaded earlier, and its Guid now differs, so that entity
            // reflects the values written by the rescan.
            Assert.NotEqual(oldGuid, matched.Guid);
            Assert.Equal("10,10,20,20", matched.Location);
            Assert.NotNull(FaceThumbnailProvider.Instance.GetThumbnailStream(matched.Guid));

            // The block found under the manual face was dropped with its thumbnail: the only thumbnail of
            // this photo that no face carries is the matched face's old one.
            var tail = oldGuid.Substring(25);
            var unclaimed = FaceThumbnailProvider.Instance.GetDeletedFaceNames(Faces(0).Select(face => face.Guid)).Where(name => name.EndsWith(tail));
            Assert.Equal(new[] { oldGuid }, unclaimed);
        }

        [Fact]
        public void CancelAbortsTheScanAndPauseHoldsItsWorkers()
        {
            var keys = Enumerable.Range(0, 3).Select(i => Import(Draw(new Rectangle(10, 10, 5 + i, 5)))).ToList();
            TaskScheduler.Instance.Suspend();
            var detector = new FaceDetector();
            detector.Start();
            // Cancel runs while the scheduler is suspended, so the scan is aborted before any
            // photo is processed.
            detector.Cancel(new List<long> { keys[0] });
            TaskScheduler.Instance.Resume();
            WaitForScan(detector);
            Assert.DoesNotContain(keys, IsScanned);

            // With multicore support off, a single worker detects faces. Suspending the scheduler
            // at the first detection should then stop any further detections.
            CommonSettings.Instance.IsMulticoreSupport = false;
            try
            {
                TaskScheduler.Instance.Suspend();
                detector.Start();
                // Cancel with an empty list does not stop this scan: after the scheduler resumes,
                // all three photos end as scanned.
                detector.Cancel(new List<long>());
                var detecting = 0;
                detector.ScanTask.FaceDetecting += (sender, e) =>
                {
                    if (Interlocked.Increment(ref detecting) == 1)
                    {
                        TaskScheduler.Instance.Suspend();
                    }
                };
                TaskScheduler.Instance.Resume();
                Assert.True(SpinWait.SpinUntil(() => detecting > 0, 60000));
                // The half-second wait gives a running worker time to start another detection. The
                // count must still be one.
                Thread.Sleep(500);
                Assert.Equal(1, detecting);

                TaskScheduler.Instance.Resume();
                WaitForScan(detector);
                Assert.All(keys, key => Assert.True(IsScanned(key)));
            }
            finally
            {
                // Resuming here again leaves the scheduler running for later tests, even when an
                // assertion above failed while it was suspended.
                TaskScheduler.Instance.Resume();
                CommonSettings.Instance.IsMulticoreSupport = true;
            }
        }

        [Fact]
        public void ModifiedFileLosesItsFacesAndIsScannedInALaterRound()
        {
            var path = Draw(new Rectangle(10, 10, 20, 20));
            var key = Import(path);
            Scan();
            var old = Faces(key).Single();

            // Changing the file's write time makes the stored face stale. The rescan replaces it
            // with a face that has a new key.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-5));
            SetUnscanned(key);
            Scan();

            Assert.NotEqual(old.PKFace, Faces(key).Single().PKFace);
            Assert.True(IsScanned(key));
        }

        [Fact]
        public void OrphanedThumbnailsGoWhileStoredFacesKeepTheirsOverSeveralRounds()
        {
            var orphan = Guid.NewGuid().ToString("N");
            FaceThumbnailProvider.Instance.AddFaceStream(orphan, new MemoryStream(new byte[] { 1 }), null);
            // The blocks sit at x from 0 to 79, so each of the 80 photos yields exactly one face.
            var keys = Enumerable.Range(0, 80).Select(i => Import(Draw(new Rectangle(i, 10, 10, 10)))).ToList();

            Scan();

            Assert.Null(FaceThumbnailProvider.Instance.GetThumbnailStream(orphan));
            Assert.Equal(80, keys.Sum(key => Faces(key).Count));
            // Faces(0) covers every face in the library, not only those from this test.
            Assert.All(Faces(0), face => Assert.NotNull(FaceThumbnailProvider.Instance.GetThumbnailStream(face.Guid)));
        }
    }
}
