/*
 * Tests FileSystemUtil on a fresh tree in a random temporary folder that Dispose deletes. The tree
 * holds matching .vbs files at three depths and a .txt file in the middle folder. The expected
 * order lists a folder's own matches before any subfolder's: root, then a, then a/deep. The async
 * search is checked for one block per folder with matches, and for returning nothing once
 * cancelled.
 */
using MyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TALROTEC.Tests
{
    public class FileSystemUtilTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FileSystemUtilTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "a", "deep"));
            File.WriteAllText(Path.Combine(root, "a", "deep", "x.vbs"), "");
            File.WriteAllText(Path.Combine(root, "a", "y.vbs"), "");
            File.WriteAllText(Path.Combine(root, "a", "y.txt"), "");
            File.WriteAllText(Path.Combine(root, "z.vbs"), "");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// y.txt is absent because only the *.vbs pattern is searched.
        /// </summary>
        private string[] Expected => new[] { Path.Combine(root, "z.vbs"), Path.Combine(root, "a", "y.vbs"), Path.Combine(root, "a", "deep", "x.vbs") };

        [Fact]
        public void EnumerateFilesRecursiveListsOwnFilesBeforeSubfolders()
        {
            Assert.Equal(Expected, FileSystemUtil.EnumerateFilesRecursive(root, "*.vbs").ToArray());
            // A folder that does not exist yields an empty sequence rather than an exception.
            Assert.Empty(FileSystemUtil.EnumerateFilesRecursive(Path.Combine(root, "missing"), "*.vbs"));
        }

        [Fact]
        public async Task GetFilesAsyncReportsEachFolderAsOneBlock()
        {
            // The empty folder none and a second match in a give four folders to search but only
            // three with matches.
            Directory.CreateDirectory(Path.Combine(root, "a", "deep", "none"));
            File.WriteAllText(Path.Combine(root, "a", "y2.vbs"), "");
            var blocks = new List<string>();
            var files = await FileSystemUtil.GetFilesAsync(root, "*.vbs", null, blocks.Add);
            Assert.Equal(4, files.Length);
            // Three blocks for four folders: none, with no matches, reports no block.
            Assert.Equal(3, blocks.Count);
            // The block for a holds its two files, the second and third results, joined with
            // Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, files.Skip(1).Take(2)), blocks[1]);
            Assert.Equal(Path.Combine(root, "a", "deep", "x.vbs"), files.Last());
        }

        [Fact]
        public async Task GetFilesAsyncReturnsNothingOnceCancelled()
        {
            var cancellation = new CancellationTokenSource();
            cancellation.Cancel();
            var blocks = new List<string>();
            // With the token cancelled beforehand, no file is returned and the callback is never
            // called.
            Assert.Empty(await FileSystemUtil.GetFilesAsync(root, "*.vbs", cancellation, blocks.Add));
            Assert.Empty(blocks);
        }
    }
}
