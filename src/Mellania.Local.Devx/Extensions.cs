/*
 * Extension helpers for copying files and directories with optional text substitutions, for
 * detecting changes by last write time or by content hash, for regex work, and for bounded
 * parallel processing. Directory copies go through the FileInfo overload, which rewrites each file
 * line by line, so every copied file is handled as text. FindFiles gives a sorted file list to
 * both the timestamp and the hash methods, which keeps the hash stable from run to run.
 * ForEachAsync runs a two-stage pipeline for each item, and each stage is throttled by its own
 * semaphore.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Mellania.Local.Devx
{
    internal static class Extensions
    {
        /// <summary>
        /// Copies bytes unchanged. When overwrite is false, FileMode.CreateNew makes the copy throw
        /// if the destination already exists.
        /// </summary>
        internal static async Task CopyToAsync(this FileInfo file, string destinationFileName, bool overwrite)
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException("Source file not found: " + file.FullName);
            }

            await using (var source = file.OpenRead())
            {
                await using (var destination =
                    new FileStream(destinationFileName, overwrite ? FileMode.Create : FileMode.CreateNew,
                        FileAccess.Write))
                {
                    await source.CopyToAsync(destination);
                }
            }
        }

        /// <summary>
        /// A plain directory copy is the replacement copy with no replacements, so files still pass
        /// through the line-by-line text rewrite.
        /// </summary>
        internal static Task CopyTo(this DirectoryInfo dir,
                                    string targetDirectory,
                                    bool recursive,
                                    CancellationToken cancellationToken = default)
        {
            return dir.CopyToWithReplacementsAsync(targetDirectory, recursive, cancellationToken: cancellationToken);
        }

        internal static async Task CopyToWithReplacementsAsync(this DirectoryInfo dir,
                                                               string targetDirectory,
                                                               bool recursive,
                                                               IEnumerable<KeyValuePair<string, string>>? strReplacements = null,
                                                               IEnumerable<KeyValuePair<Regex, string>>? regExReplacements = null,
                                                               CancellationToken cancellationToken = default)
        {
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
            }

            // Subdirectories are listed before the target is created, so a new target inside the
            // source folder is not picked up as a source subdirectory.
            var dirs = dir.GetDirectories();

            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            foreach (var file in dir.GetFiles())
            {
                var targetFilePath = Path.Combine(targetDirectory, file.Name);
                // Files in the directory copy always overwrite existing targets.
                await file.CopyToWithReplacementsAsync(targetFilePath, true, strReplacements, regExReplacements, cancellationToken);
            }

            if (!recursive) return;

            foreach (var subDir in dirs)
            {
                if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException();
                var newDestinationDir = Path.Combine(targetDirectory, subDir.Name);
                // Subdirectories get recursive true, so once recursion is requested the whole tree
                // is copied.
                await subDir.CopyToWithReplacementsAsync(newDestinationDir, true, strReplacements, regExReplacements, cancellationToken);
            }
        }

        internal static async Task CopyToWithReplacementsAsync(this FileInfo file,
                                                               string destinationFileName,
                                                               bool overwrite,
                                                               IEnumerable<KeyValuePair<string, string>>? strReplacements = null,
                                                               IEnumerable<KeyValuePair<Regex, string>>? regExReplacements = null,
                                                               CancellationToken cancellationToken = default)
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException("Source file not found: " + file.FullName);
            }

            // Reading with OpenText and writing with WriteLineAsync turns every line ending into
            // Environment.NewLine. It also adds a newline after the last line even when the source
            // had none.
            using (var source = file.OpenText())
            await using (var destination =
                         new StreamWriter(new FileStream(destinationFileName, overwrite
                                 ? FileMode.Create
                                 : FileMode.CreateNew,
                             FileAccess.Write)))
            {
                string? line;
                while ((line = await source.ReadLineAsync()) != null)
                {
                    if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException();

                    // Plain replacements run first, in order, each on the result of the one
                    // before; regex replacements run after them. With "a"→"b" then "b"→"c", the
                    // line "a" becomes "c". Matching is per line, so no pattern can span a line
                    // break.
                    if (strReplacements != null)
                    {
                        foreach (var replacement in strReplacements)
                        {
                            line = line.Replace(replacement.Key, replacement.Value);
                        }
                    }

                    if (regExReplacements != null)
                    {
                        foreach (var replacement in regExReplacements)
                        {
                            line = replacement.Key.Replace(line, replacement.Value);
                        }
                    }

                    await destination.WriteLineAsync(line);
                }
            }
        }

        /// <summary>
        /// Returns the newest UTC write time among matching files as a tick string, or an empty
        /// string when no files match. If any file's date is at or before 1900 or in the future, it
        /// returns the current local time's ticks instead, which differ on every call and so always
        /// look changed.
        /// </summary>
        internal static string GetLastModifiedFileStamp(this DirectoryInfo d,
                                                        string searchPattern = "*.*",
                                                        SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            var files = FindFiles(d, searchPattern, searchOption);
            if (!files.Any()) return "";

            DateTime? last = null;
            for (var i = 0; i < files.Count; i++)
            {
                var dt = File.GetLastWriteTimeUtc(files[i]);
                if(!dt.IsValidFileDate())
                {
                    return DateTime.Now.Ticks.ToString();
                }
                if (last == null || dt > last)
                {
                    last = dt;
                }
            }

            return last?.Ticks.ToString() ?? "";
        }

        /// <summary>
        /// A valid date has a year after 1900 and is no later than the current UTC time, the same
        /// clock as the UTC write times passed in above.
        /// </summary>
        internal static bool IsValidFileDate(this DateTime dtm)
        {
            if (dtm.Year <= 1900) return false;
            return dtm <= DateTime.Now.ToUniversalTime();
        }

        internal static List<Match> ToList(this MatchCollection matchCollection)
        {
            var matchList = new List<Match>();
            for (var i = 0; i < matchCollection.Count; i++)
            {
                matchList.Add(matchCollection[i]);
            }

            return matchList;
        }

        /// <summary>
        /// Returns zero-based indexes of the matching lines: with pattern a and lines [x, ab, a],
        /// the result is 1 and 2.
        /// </summary>
        internal static IEnumerable<int> GetMatchingLines(this Regex regex, string[] lines)
        {
            var matches = new List<int>();
            for (var i = 0; i < lines.Length; i++)
            {
                if (regex.IsMatch(lines[i]))
                {
                    matches.Add(i);
                }
            }

            return matches;
        }

        /// <summary>
        /// Feeds one MD5 with each file, in sorted path order: first its lowercased path relative
        /// to the directory, then its contents. A rename, move, addition, removal or content edit
        /// therefore changes the result, while a change in name casing does not. Returns lowercase
        /// hex without separators, or an empty string when no files match.
        /// </summary>
        internal static async Task<string> GetHashAsync(this DirectoryInfo d,
                                     string searchPattern = "*.*",
                                     SearchOption searchOption = SearchOption.TopDirectoryOnly,
                                     CancellationToken cancellationToken = default)
        {
            var files = FindFiles(d, searchPattern, searchOption);
            if (!files.Any()) return "";

            var dirPath = d.FullName;
            using var md5 = MD5.Create();

            for (var i = 0; i < files.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException();
                var file = files[i];
                var relativeFilePath = file.Substring(dirPath.Length + 1);
                var pathBytes = Encoding.UTF8.GetBytes(relativeFilePath.ToLower());
                md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);
                byte[] contentBytes;

                await using (var fileStream = File.OpenRead(file))
                {
                    // Each file is read whole into memory before hashing.
                    contentBytes = new byte[fileStream.Length];
                    await fileStream.ReadAsync(contentBytes, 0, contentBytes.Length);
                }

                // The last file's contents go through TransformFinalBlock, which completes the
                // hash so that md5.Hash can be read.
                if (i == files.Count - 1)
                {
                    md5.TransformFinalBlock(contentBytes, 0, contentBytes.Length);
                }
                else
                {
                    md5.TransformBlock(contentBytes, 0, contentBytes.Length, contentBytes, 0);
                }
            }

            return BitConverter.ToString(md5.Hash!).Replace("-", "").ToLower();
        }

        private static List<string> FindFiles(DirectoryInfo dir,
                                              string searchPattern,
                                              SearchOption searchOption)
        {
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
            }

            return Directory.GetFiles(dir.FullName, searchPattern, searchOption)
                .OrderBy(p => p)
                    .ToList();
        }

        public static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Starts every item at once. Each item waits for an initializer slot and frees it before
        /// waiting for a processor slot, so each semaphore's count caps its own stage separately. A
        /// failing item does not stop the others, and WhenAll rethrows only after all of them
        /// finish.
        /// </summary>
        internal static async Task ForEachAsync<TSource, TResult>(
            this IEnumerable<TSource> source,
            Func<TSource, CancellationToken, Task<TResult>> initializer,
            Func<TSource, TResult, CancellationToken, Task> processor,
            SemaphoreSlim initializerParallelism,
            SemaphoreSlim processorParallelism,
            CancellationToken cancellationToken = default)
        {
            await Task.WhenAll(source.Select(async item => await ProcessAsync(item, initializer, processor, initializerParallelism, processorParallelism, cancellationToken)));
        }

        private static async Task ProcessAsync<TSource, TResult>(TSource item,
                                                                 Func<TSource, CancellationToken, Task<TResult>> initializer,
                                                                 Func<TSource, TResult, CancellationToken, Task> processor,
                                                                 SemaphoreSlim initializerParallelism,
                                                                 SemaphoreSlim processorParallelism,
                                                                 CancellationToken cancellationToken = default)
        {
            // If cancellation happens during this wait, it throws before a slot is taken, so no
            // Release is owed.
            await initializerParallelism.WaitAsync(cancellationToken);
            TResult value;

            try
            {
                value = await initializer(item, cancellationToken);
            }
            finally
            {
                // The slot is freed even when the initializer throws; in that case the processor
                // stage is skipped for this item.
                initializerParallelism.Release();
            }

            await processorParallelism.WaitAsync(cancellationToken);

            try
            {
                await processor(item, value, cancellationToken);
            }
            finally
            {
                processorParallelism.Release();
            }
        }
    }
}
