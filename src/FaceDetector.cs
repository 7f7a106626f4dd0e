using System;

namespace Elnolin.Plugin.FaceScannerLib
{
    public class FaceDetector
    {
        internal event EventHandler<DetectCanceledEventArgs> DetectCanceled;
    }
}
