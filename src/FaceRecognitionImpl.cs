using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnolin.FaceLib.CognitecV2;
using Nero.Library.Utility;
using Nero.Medialib.VObjectResolver.FaceRecognition;

namespace Elnolin.Plugin.FaceScannerLib
{
    /// <summary>
    /// Finds faces through the face SDK and compares their templates; thumbnails and templates are kept
    /// in FaceThumbnailProvider under the face's name.
    /// </summary>
    internal class FaceRecognitionImpl
    {
        public event EventHandler<FaceDetectedEventArgs> FaceDetected;

        /// <summary>
        /// Stores the faces of the photo's file and raises FaceDetected once for the photo.
        /// </summary>
        public void FindFacesFromPhotos(Photo photo, Func<bool> stopCallback)
        {
            var faces = new List<Face>();
            foreach (var found in FaceEngine.FindFaces(photo.PhotoPath))
            {
                if (stopCallback())
                {
                    break;
                }

                // A catalog record holds a 32-character name; its tail ties the face to its file's Guid.
                var face = new Face { Guid = Guid.NewGuid().ToString("N").Substring(7) + photo.FileSha1.Last7Chars(), Location = found.Location };
                using (var thumbnail = new MemoryStream(found.Thumbnail))
                using (var fir = new MemoryStream(found.Template))
                {
                    FaceThumbnailProvider.Instance.AddFaceStream(face.Guid, thumbnail, fir);
                }

                faces.Add(face);
            }

            var handler = this.FaceDetected;
            if (handler != null)
            {
                handler(this, new FaceDetectedEventArgs { BasePhoto = photo, DetectedFaces = faces });
            }
        }

        /// <summary>
        /// The stored templates of the faces; a face with none is left out.
        /// </summary>
        public FirDictionary BuildFIR(IEnumerable<Face> faces, Action<Face> perFace, Func<bool> stopCallback)
        {
            var firs = new FirDictionary();
            foreach (var face in faces)
            {
                if (stopCallback())
                {
                    break;
                }

                var fir = FaceThumbnailProvider.Instance.GetFir(face.Guid);
                if (fir != null)
                {
                    firs.Add(face, fir);
                }

                perFace(face);
            }

            return firs;
        }

        /// <summary>
        /// For each new face, the best-scoring stored face and its score; the stored face is null when
        /// the score is under the thresholds.
        /// </summary>
        public IDictionary<Face, KeyValuePair<Face, double>> IdentifyFaces(FirDictionary newFirs, FirDictionary existFirs, double threshold1, double threshold2, Func<bool> stopCallback)
        {
            var matches = new Dictionary<Face, KeyValuePair<Face, double>>();
            foreach (var newFir in newFirs)
            {
                if (stopCallback())
                {
                    break;
                }

                var best = existFirs
                    .Select(existFir => new KeyValuePair<Face, double>(existFir.Key, FaceEngine.Compare(newFir.Value, existFir.Value)))
                    .OrderByDescending(pair => pair.Value)
                    .FirstOrDefault();
                matches.Add(newFir.Key, best.Value < threshold1 || best.Value < threshold2 ? new KeyValuePair<Face, double>(null, best.Value) : best);
            }

            return matches;
        }

        internal sealed class FirDictionary : Dictionary<Face, byte[]>, IDisposable
        {
            public void Dispose()
            {
                this.Clear();
            }
        }
    }
}
