/*
 * Tests the face store that keeps thumbnails in a data file and their records in an index file
 * beside it, reached through one shared instance. The tests write faces under fresh names and read
 * them back. They check that freed slots are reused, that stored names are compared against given
 * lists, that writes are held back while a flush is deferred, and that the index is reread only
 * once a change is signalled. Tests in the assembly do not run in parallel, so these files are not
 * touched by another test at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Elnolin.Plugin.FaceScannerLib;
using Elnolin.Sdk.Helper;
using Xunit;

namespace FaceScannerLib.Tests
{
    public class FaceThumbnailProviderTests
    {
        /// <summary>
        /// The face root folder is set to this folder before the store is first used, so the
        /// store's data file lies here. The index file has the same name with "cat" appended.
        /// </summary>
        private static readonly string ThumbnailPath = Path.Combine(TestLibrary.Folder, "face.thumb");
        private static readonly string ThumbnailIndexPath = ThumbnailPath + "cat";

        /// <summary>
        /// Every test uses the one shared instance, so faces from earlier tests remain in both
        /// files. Each test therefore works only with fresh names.
        /// </summary>
        private static FaceThumbnailProvider Store
        {
            get { return FaceThumbnailProvider.Instance; }
        }

        [Fact]
        public void FacesReadBackAfterAddDeleteReuseAndGrowth()
        {
            var name = NewName();
            Assert.True(Store.AddFaceStream(name, Bytes(100, 1), Bytes(64, 2)));
            Assert.Equal(Bytes(100, 1).ToArray(), Thumbnail(name));
            Assert.Equal(Bytes(64, 2).ToArray(), Store.GetFir(name));

            Store.DeleteFaceStream(name);
            Assert.Null(Store.GetThumbnailStream(name));
            Assert.Null(Store.GetFir(name));

            // A freed slot is reused, so the data file does not grow.
            var length = new FileInfo(ThumbnailPath).Length;
            var other = NewName();
            Assert.True(Store.AddFaceStream(other, Bytes(100, 3), null));
            Assert.Equal(length, new FileInfo(ThumbnailPath).Length);
            Assert.Equal(Bytes(100, 3).ToArray(), Thumbnail(other));

            Assert.True(Store.AddFaceStream(other, Bytes(300, 4), null));
            Assert.Equal(Bytes(300, 4).ToArray(), Thumbnail(other));
            Assert.True(Store.AddFaceStream(other, Bytes(20, 5), null));
            Assert.Equal(Bytes(20, 5).ToArray(), Thumbnail(other));

            // Two readers at once each get their own face's bytes.
            Assert.True(Store.AddFaceStream(name, Bytes(100, 1), null));
            var expected = new[] { Bytes(100, 1).ToArray(), Bytes(20, 5).ToArray() };
            // Each of the two readers reads its own name 20000 times. A read that returned another
            // face's bytes, or a mix of two faces, would fail the equality check inside the
            // parallel loop.
            Parallel.For(0, 2, reader =>
            {
                for (var read = 0; read < 20000; read++)
                {
                    Assert.Equal(expected[reader], Thumbnail(reader == 0 ? name : other));
                }
            });
        }

        [Fact]
        public void DeletedAndLostNamesAreFoundAgainstTheGivenNames()
        {
            var both = NewName();
            var thumbnailOnly = NewName();
            var missing = NewName();
            Store.AddFaceStream(both, Bytes(10, 1), Bytes(10, 1));
            Store.AddFaceStream(thumbnailOnly, Bytes(10, 1), null);

            // Names that are stored but missing from the given list come back. Here
            // `thumbnailOnly` was not given, so it is returned, and `both` was given, so it is
            // not.
            var deleted = Store.GetDeletedFaceNames(new[] { both }).ToList();
            Assert.Contains(thumbnailOnly, deleted);
            Assert.DoesNotContain(both, deleted);

            // Templates are only looked for where the name is paired with false.
            var lost = Store.GetLostFaceNames(new[] { Pair(both, false), Pair(thumbnailOnly, true), Pair(missing, true) });
            // Pairs are traced as follows: `both` with false has a template, `thumbnailOnly` with
            // true has its thumbnail, and `missing` with true has neither. Paired with false,
            // `thumbnailOnly` comes back because it has no template.
            Assert.Equal(new[] { missing }, lost);
            Assert.Equal(new[] { thumbnailOnly }, Store.GetLostFaceNames(new[] { Pair(thumbnailOnly, false) }));
        }

        [Fact]
        public void DeferFlushHoldsWritesBackUntilDisposed()
        {
            // Reading an unknown name uses the store before its two files are measured.
            // FileInfo.Length throws if a file does not yet exist.
            Store.GetThumbnailStream(NewName());
            var length = new FileInfo(ThumbnailPath).Length;
            var indexLength = new FileInfo(ThumbnailIndexPath).Length;
            using (Store.DeferFlush())
            {
                Store.AddFaceStream(NewName(), Bytes(2000, 6), null);
                Assert.Equal(length, new FileInfo(ThumbnailPath).Length);
                Assert.Equal(indexLength, new FileInfo(ThumbnailIndexPath).Length);
            }

            // Once the deferral is disposed, both writes land at once: 2000 data bytes and one
            // 84-byte index record.
            Assert.Equal(length + 2000, new FileInfo(ThumbnailPath).Length);
            Assert.Equal(indexLength + 84, new FileInfo(ThumbnailIndexPath).Length);
        }

        [Fact]
        public void UpdateThumbnailCatalogRereadsTheIndexOnceChanged()
        {
            Store.AddFaceStream(NewName(), Bytes(10, 7), null);

            // Another view of the store adds a record pointing at the first data byte.
            var other = NewName();
            // The record is 64 bytes of UTF-16 for the 32-character name, then an 8-byte long and
            // three 4-byte ints, 84 bytes in all. This matches the growth per record seen in the
            // deferred-flush test. FileShare.ReadWrite lets the file be appended while the store
            // may still hold it open.
            var record = Encoding.Unicode.GetBytes(other).Concat(BitConverter.GetBytes(0L)).Concat(BitConverter.GetBytes(1))
                .Concat(BitConverter.GetBytes(1)).Concat(BitConverter.GetBytes(0)).ToArray();
            using (var index = new FileStream(ThumbnailIndexPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                index.Write(record, 0, record.Length);
            }

            // With the changed flag false, UpdateThumbnailCatalog keeps its catalog, so the
            // appended name is not yet found. With the flag true it rereads the index and then
            // clears the flag.
            DataSharedHelper.Instance.OnThumbnailChanged(false);
            Store.UpdateThumbnailCatalog();
            Assert.Null(Store.GetThumbnailStream(other));

            DataSharedHelper.Instance.OnThumbnailChanged(true);
            Store.UpdateThumbnailCatalog();
            Assert.Single(Thumbnail(other));
            Assert.False(DataSharedHelper.Instance.IsThumbnailChanged);

            // A shorter name still takes a whole 84-byte record, so it and the next record read back;
            // a longer name is refused.
            var shortName = NewName().Substring(0, 10);
            var next = NewName();
            Assert.True(Store.AddFaceStream(shortName, Bytes(3, 8), null));
            Assert.True(Store.AddFaceStream(next, Bytes(4, 9), null));
            Assert.False(Store.AddFaceStream(NewName() + "x", Bytes(5, 1), null));
            DataSharedHelper.Instance.OnThumbnailChanged(true);
            Store.UpdateThumbnailCatalog();
            Assert.Equal(Bytes(3, 8).ToArray(), Thumbnail(shortName));
            Assert.Equal(Bytes(4, 9).ToArray(), Thumbnail(next));
        }

        /// <summary>
        /// A Guid in "N" format is 32 hex characters, the longest name the store accepted above.
        /// </summary>
        private static string NewName()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static MemoryStream Bytes(int count, byte value)
        {
            return new MemoryStream(Enumerable.Repeat(value, count).ToArray());
        }

        private static KeyValuePair<string, bool> Pair(string name, bool value)
        {
            return new KeyValuePair<string, bool>(name, value);
        }

        /// <summary>
        /// The store's stream is cast to MemoryStream, and the cast throws for any other stream
        /// type. On a null result the using block ends in a NullReferenceException, so call this
        /// only for names that are stored.
        /// </summary>
        private static byte[] Thumbnail(string name)
        {
            using (var stream = (MemoryStream)Store.GetThumbnailStream(name))
            {
                return stream.ToArray();
            }
        }
    }
}
