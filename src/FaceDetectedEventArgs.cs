using System;
using System.Collections.Generic;
using Elnolin.FaceLib.CognitecV2;
using Nero.Medialib.VObjectResolver.FaceRecognition;

namespace Elnolin.Plugin.FaceScannerLib
{
    /// <summary>
    /// Faces found in one photo, and how they change the faces stored for it: stored faces to update and
    /// keys of stored faces to delete.
    /// </summary>
    internal class FaceDetectedEventArgs : EventArgs
    {
        public Photo BasePhoto { get; set; }

        public IList<Face> DetectedFaces { get; set; }

        public IList<Face> ModifiedFaces { get; set; }

        public IList<long> DeletedFaces { get; set; }
    }
}
