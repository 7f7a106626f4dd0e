/*
 * Holds a single shared FaceRecognitionImpl, created once through the private constructor when the
 * static instance is built.
 */
namespace Elnolin.Plugin.FaceScannerLib
{
    internal sealed class FaceScanner
    {
        private FaceScanner()
        {
            this.Implementor = new FaceRecognitionImpl();
        }

        public static FaceScanner Instance { get; } = new FaceScanner();

        public FaceRecognitionImpl Implementor { get; private set; }
    }
}
