using System;
using System.IO;
using Nero.MediaLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FaceScannerLib.Tests
{
    /// <summary>
    /// The library stand-in that the plug-in reads, with its face store in a temporary folder.
    /// </summary>
    internal static class TestLibrary
    {
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FaceScannerLib.Tests", Guid.NewGuid().ToString("N"))).FullName;

        static TestLibrary()
        {
            MediaLibraries.LocalLibrary.FaceRootFolder = Folder;
        }
    }
}
