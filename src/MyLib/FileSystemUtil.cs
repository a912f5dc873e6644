/*
 * Searches a folder and all its subfolders for files that match a pattern, lazily in
 * EnumerateFilesRecursive and asynchronously in GetFilesAsync. Both list a folder's own files
 * before descending into each subfolder. Both skip any folder whose listing throws instead of
 * failing the whole search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MyLib
{
    public static class FileSystemUtil
    {
        public static IEnumerable<string> EnumerateFilesRecursive(string path, string searchPattern)
        {
            IEnumerable<string> files = null;
            // An exception such as access denied leaves files null, which is replaced by an empty
            // array so that folder adds nothing.
            try { files = Directory.EnumerateFiles(path, searchPattern); } catch { }
            foreach (var file in files ?? Array.Empty<string>())
                yield return file;
            IEnumerable<string> subDirs = null;
            try { subDirs = Directory.EnumerateDirectories(path); } catch { }
            foreach (var subDir in subDirs ?? Array.Empty<string>())
                foreach (var file in EnumerateFilesRecursive(subDir, searchPattern))
                    yield return file;
        }

        public static async Task<string[]> GetFilesAsync(string path, string searchPattern, CancellationTokenSource cancellation = null, Action<string> updateOutputLine = null)
        {
            List<string> result = new List<string>();

            // Cancellation is only checked on entry to each folder, so a request stops further
            // descent and returns what has been collected so far.
            if (cancellation?.Token.IsCancellationRequested == true)
            {
                return result.ToArray();
            }

            string[] files = null;
            try
            {
                // The blocking listing runs on a thread-pool thread; an exception inside it
                // surfaces at the await and is swallowed, leaving files null.
                await Task.Run(() => { files = Directory.GetFiles(path, searchPattern); });
            }
            catch { }
            if (files != null && files.Length > 0)
            {
                // Each folder's matches reach the callback as one newline-joined block.
                updateOutputLine?.Invoke(String.Join(Environment.NewLine, files));
                result.AddRange(files);
            }
            string[] subDirs = null;
            try
            {
                await Task.Run(() => { subDirs = Directory.GetDirectories(path); });
            }
            catch { }
            if (subDirs != null)
                foreach (var subDir in subDirs ?? Array.Empty<string>())
                {
                    // Subfolders are awaited one after another, so results stay in depth-first
                    // order.
                    var subFiles = await GetFilesAsync(subDir, searchPattern, cancellation, updateOutputLine);
                    result.AddRange(subFiles);
                }
            return result.ToArray();
        }
    }
}
