/*
 * Produces a hosting copy of a patch folder in which every distinct file content is stored once
 * under payload, named by the hash of its stored bytes, and a format-2 manifest.json that maps
 * each source path to its blob. Build checks that the two folders are separate, holds an exclusive
 * lock file, scans the source, and packs files in parallel through PackFile. PackFile reuses a
 * blob listed in an earlier manifest of the same project when that blob still matches, and
 * otherwise compresses the file or copies it raw. After packing, the source is scanned again and
 * must be unchanged before the manifest is written. The temporary work folder is removed at the
 * end whether the build succeeds or fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace UpdaterCore
{
    /// <summary>Publishes a manifest v2 with 7-Zip LZMA2 transfer blobs.</summary>
    public static class PackedPatchBuilder
    {
        /// <summary>
        /// Describes one stored blob: its encoding, its '/'-separated path relative to the output
        /// folder, its byte length and its lowercase SHA-256.
        /// </summary>
        private sealed class Transport
        {
            public string Encoding;
            public string Path;
            public string Sha256;
            public long Size;
        }

        public static PatchManifest Build(string root, string outputDirectory, string project,
            string version, string launch, CancellationToken token, Action<BuildProgress> progress)
        {
            // Both paths end in a separator after this, so the prefix tests below match whole
            // folder names: "C:\patch\" is not a prefix of "C:\patch2\".
            root = NormalizeFolder(root);
            outputDirectory = NormalizeFolder(outputDirectory);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException("Папка патча не найдена: " + root);
            // Overlap is rejected in both directions, so neither folder can contain the other.
            if (root.StartsWith(outputDirectory, StringComparison.OrdinalIgnoreCase) ||
                outputDirectory.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Папка для хостинга должна находиться отдельно от исходного патча — не внутри него и не выше по дереву папок.");
            if (IsRoot(root) || IsRoot(outputDirectory))
                throw new InvalidDataException("Выберите отдельную папку, а не корень диска.");

            ManifestCodec.RejectReparseAncestors(root);
            // The output folder is prepared before the lock and payload paths are built inside it.
            SafeCreateDirectory(outputDirectory);
            string payload = Path.Combine(outputDirectory, "payload");
            SafeCreateDirectory(payload);

            // RejectLink runs first, so the lock is never opened through a reparse point.
            string lockPath = Path.Combine(outputDirectory, ".patchbuilder.lock");
            RejectLink(lockPath);
            // FileShare.None makes a second build on the same output folder fail here while this
            // one runs. DeleteOnClose removes the lock when the using block ends.
            using (var exclusive = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
            {
                // The work folder sits inside the output folder and has a random name, so finished
                // blobs only move within the output tree. The cleanup in finally requires this
                // prefix.
                string work = Path.Combine(outputDirectory, ".patchbuilder-" + Guid.NewGuid().ToString("N") + ".tmp");
                Directory.CreateDirectory(work);
                try
                {
                    // The first scan supplies the path, size and hash that every packed file is
                    // checked against.
                    var source = ManifestBuilder.Build(root, project, version, launch, token, progress);
                    var previous = LoadPrevious(outputDirectory, project);
                    var oldByContent = new Dictionary<string, PatchFile>(StringComparer.Ordinal);
                    // Only the first previous entry for each content key is kept, because several
                    // paths can share one blob.
                    if (previous != null) foreach (var f in previous.Files)
                    {
                        var key = ContentKey(f);
                        if (!oldByContent.ContainsKey(key)) oldByContent.Add(key, f);
                    }

                    // ExecutionAndPublication makes files with identical content pack once.
                    // Concurrent workers block on the same Value, and if packing throws, all of
                    // them receive that exception.
                    var byContent = new ConcurrentDictionary<string, Lazy<Transport>>(StringComparer.Ordinal);
                    // Results are stored by source index, so manifest order follows the first scan
                    // and not the order in which workers finish.
                    var results = new PatchFile[source.Files.Count];
                    long completedBytes = 0, totalBytes = source.Files.Sum(f => f.Size);
                    int completedFiles = 0; object progressGate = new object();
                    // Workers call this concurrently. The lock keeps the counters consistent and
                    // serializes the caller's callback. Only complete calls advance FilesCompleted
                    // and BytesCompleted.
                    Action<string, string, bool, long> report = delegate(string phase, string name, bool complete, long size)
                    {
                        lock (progressGate)
                        {
                            if (complete) { completedFiles++; completedBytes += size; }
                            if (progress != null)
                                progress(new BuildProgress
                                {
                                    Phase = phase,
                                    CurrentFile = name,
                                    FilesCompleted = completedFiles,
                                    TotalFiles = source.Files.Count,
                                    BytesCompleted = completedBytes,
                                    TotalBytes = totalBytes,
                                    CurrentFileBytes = complete ? size : 0,
                                    CurrentFileSize = size
                                });
                        }
                    };
                    report("Сжатие файлов LZMA2", "Подготовка архивов", false, 0);
                    // The linked source lets one failing worker stop the rest without cancelling
                    // the caller's token.
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        Exception firstFailure = null;
                        try
                        {
                            // Uses half the processors, at least one and at most four: 16 cores
                            // give min(4, 8) = 4, and one core gives max(1, 0) = 1.
                            var parallel = new ParallelOptions
                            {
                                CancellationToken = linked.Token,
                                MaxDegreeOfParallelism = Math.Min(4, Math.Max(1, Environment.ProcessorCount / 2))
                            };
                            Parallel.For(0, source.Files.Count, parallel, index =>
                            {
                                // Any failure is recorded only if none was recorded yet. The
                                // linked token is then cancelled and the exception rethrown, so
                                // the first real error survives the cancellations it causes in
                                // other workers.
                                try
                                {
                                    var file = source.Files[index];
                                    linked.Token.ThrowIfCancellationRequested();
                                    report("Сжатие файлов LZMA2", file.Path, false, file.Size);
                                    string key = ContentKey(file);
                                    PatchFile cached;
                                    oldByContent.TryGetValue(key, out cached);
                                    // GetOrAdd may build a spare Lazy when two workers race, but
                                    // only the stored one has its Value read, so PackFile still
                                    // runs once per key.
                                    var transport = byContent.GetOrAdd(key, ignored =>
                                        new Lazy<Transport>(() => PackFile(root, outputDirectory, work,
                                            file, cached, linked.Token), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
                                    results[index] = new PatchFile
                                    {
                                        Path = file.Path,
                                        Size = file.Size,
                                        Sha256 = file.Sha256,
                                        Encoding = transport.Encoding,
                                        DownloadPath = transport.Path,
                                        DownloadSize = transport.Size,
                                        DownloadSha256 = transport.Sha256
                                    };
                                    report("Сжатие файлов LZMA2", file.Path, true, file.Size);
                                }
                                catch (Exception ex) { Interlocked.CompareExchange(ref firstFailure, ex, null); linked.Cancel(); throw; }
                            });
                        }
                        catch (AggregateException ex)
                        {
                            // A cancellation from the caller takes priority and surfaces as
                            // OperationCanceledException instead of an IOException.
                            token.ThrowIfCancellationRequested();
                            // Other workers typically fail with cancellation after linked.Cancel,
                            // so the first non-cancellation exception is reported as the cause.
                            var real = ex.Flatten().InnerExceptions.FirstOrDefault(e => !(e is OperationCanceledException)) ?? ex;
                            throw new IOException("Не удалось подготовить сжатый патч: " + real.Message, real);
                        }
                        catch (OperationCanceledException)
                        {
                            // The loop can end with OperationCanceledException when the linked
                            // token fired. In that case firstFailure holds the error that
                            // triggered it.
                            token.ThrowIfCancellationRequested();
                            if (firstFailure != null) throw new IOException("Не удалось подготовить сжатый патч: " + firstFailure.Message, firstFailure);
                            throw;
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // The second scan reuses the launch value from the first, and renames the
                    // phase of every progress event it raises.
                    var modified = ManifestBuilder.Build(root, project, version, source.Launch, token,
                        p => { p.Phase = "Проверка исходного патча перед публикацией"; if (progress != null) progress(p); });
                    // Compared position by position: any added, removed, reordered, resized or
                    // re-hashed file aborts the build before the manifest is written.
                    if (modified.Files.Count != source.Files.Count || modified.Files.Where((f, i) =>
                        f.Path != source.Files[i].Path || f.Size != source.Files[i].Size || f.Sha256 != source.Files[i].Sha256).Any())
                        throw new IOException("Исходный патч изменился во время сжатия. Повторите подготовку.");

                    // Format 2 and the project name are what LoadPrevious requires before a later
                    // build may reuse these blobs.
                    var manifest = new PatchManifest
                    {
                        Format = 2,
                        Project = source.Project,
                        Version = source.Version,
                        CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        Launch = source.Launch,
                        Files = results.ToList()
                    };
                    ManifestCodec.Validate(manifest);
                    token.ThrowIfCancellationRequested();
                    ManifestCodec.RejectReparseAncestors(outputDirectory);
                    // The manifest is written only after every blob is in payload, so it never
                    // lists a blob that is not in place yet.
                    ManifestCodec.Write(Path.Combine(outputDirectory, "manifest.json"), manifest);
                    report("Сжатый патч готов", "manifest.json", false, 0);
                    return manifest;
                }
                finally
                {
                    // The work folder is deleted only if it is still under the output folder and
                    // carries the expected prefix. Only top-level files are removed, and the
                    // non-recursive Directory.Delete throws if anything else is left.
                    string parent = NormalizeFolder(outputDirectory), child = Path.GetFullPath(work);
                    if (child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileName(child).StartsWith(".patchbuilder-", StringComparison.Ordinal) &&
                        Directory.Exists(child))
                    {
                        RejectLink(child);
                        foreach (string f in Directory.EnumerateFiles(child, "*", SearchOption.TopDirectoryOnly))
                        {
                            RejectLink(f);
                            File.Delete(f);
                        }
                        Directory.Delete(child, false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the blob for one file's content, either a verified earlier blob or a newly
        /// written one. Every path is checked for reparse points before use.
        /// </summary>
        private static Transport PackFile(string root, string output, string work, PatchFile file, PatchFile cached, CancellationToken token)
        {
            // Manifest paths use '/' and are converted to the local separator here.
            string source = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
            ManifestCodec.RejectReparseAncestors(Path.GetDirectoryName(source));
            RejectLink(source);
            using (var check = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            {
                // The source is re-checked against the first scan using the stream that stays open
                // for the rest of packing. Hashing leaves the stream at its end.
                if (check.Length != file.Size || !string.Equals(Hash(check, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Исходный файл изменился: " + file.Path);
                if (cached != null)
                {
                    // A cached blob is reused only if its file exists and its length and hash
                    // still match the old manifest.
                    string cachedBlob = Path.Combine(output, cached.DownloadPath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(cachedBlob))
                    {
                        ManifestCodec.RejectReparseAncestors(Path.GetDirectoryName(cachedBlob));
                        RejectLink(cachedBlob);
                        if (new FileInfo(cachedBlob).Length == cached.DownloadSize.Value && HashFile(cachedBlob, token) == cached.DownloadSha256)
                        {
                            // A matching blob is still unpacked and checked against the current
                            // source size and hash before it is reused.
                            VerifyArchive(cachedBlob, work, cached.Encoding, file, token);
                            return new Transport { Encoding = cached.Encoding, Path = cached.DownloadPath, Size = cached.DownloadSize.Value, Sha256 = cached.DownloadSha256 };
                        }
                    }
                }
                string archive = Path.Combine(work, Guid.NewGuid().ToString("N") + ".7z");
                token.ThrowIfCancellationRequested();
                PatchCompression.Compress(source, archive, token);
                token.ThrowIfCancellationRequested();
                string encoding = "7z";
                // If compression does not shrink the file, a raw copy is stored instead: a
                // 1000-byte file that compresses to 1000 or more bytes is stored as .bin with
                // encoding identity.
                if (new FileInfo(archive).Length >= file.Size)
                {
                    File.Delete(archive);
                    archive = Path.Combine(work, Guid.NewGuid().ToString("N") + ".bin");
                    // The stream must be rewound because the hash check above read it to the end.
                    check.Position = 0;
                    using (var copy = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[1 << 20]; int read;
                        while ((read = check.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); copy.Write(buffer, 0, read); }
                        // Flush(true) asks for the copy to reach the disk before its length and
                        // hash are taken.
                        copy.Flush(true);
                    }
                    encoding = "identity";
                }
                long length = new FileInfo(archive).Length;
                string sha = HashFile(archive, token);
                VerifyArchive(archive, work, encoding, file, token);
                // The blob is named by the hash of its stored bytes, so identical blobs share one
                // file within a build and across builds.
                string relative = "payload/" + sha + (encoding == "7z" ? ".7z" : ".bin");
                string stored = Path.Combine(output, relative.Replace('/', Path.DirectorySeparatorChar));
                ManifestCodec.RejectReparseAncestors(Path.GetDirectoryName(stored));
                RejectLink(stored);
                // An existing file with the same name but different bytes is replaced. One that
                // already matches is kept, and the new temporary file is dropped.
                if (File.Exists(stored))
                {
                    if (new FileInfo(stored).Length != length || HashFile(stored, token) != sha) File.Replace(archive, stored, null);
                    else File.Delete(archive);
                }
                else File.Move(archive, stored);
                return new Transport { Encoding = encoding, Path = relative, Size = length, Sha256 = sha };
            }
        }

        /// <summary>
        /// Identity blobs are compared directly by size and hash. 7z blobs are extracted to a
        /// scratch file in the work folder with the expected size and hash passed along, and the
        /// scratch file is removed even if extraction fails.
        /// </summary>
        private static void VerifyArchive(string archive, string work, string encoding, PatchFile file, CancellationToken token)
        {
            if (encoding == "identity")
            {
                if (new FileInfo(archive).Length != file.Size || !string.Equals(HashFile(archive, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Ошибка проверки файла: " + file.Path);
                return;
            }
            string scratch = Path.Combine(work, Guid.NewGuid().ToString("N") + ".verify");
            try { PatchCompression.Extract(archive, scratch, file.Size, file.Sha256, token, null); }
            finally { if (File.Exists(scratch)) File.Delete(scratch); }
        }

        /// <summary>
        /// Returns null when there is no manifest, when it raises InvalidDataException, or when it
        /// belongs to another format or project. Other read errors propagate.
        /// </summary>
        private static PatchManifest LoadPrevious(string output, string project)
        {
            string path = Path.Combine(output, "manifest.json");
            if (!File.Exists(path)) return null;
            RejectLink(path);
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var manifest = ManifestCodec.Read(stream);
                    return manifest.Format == 2 && manifest.Project == project ? manifest : null;
                }
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>
        /// Lowercasing keeps hash case from splitting one content into two keys: size 1024 with
        /// hash "AB..." gives "ab...:1024".
        /// </summary>
        private static string ContentKey(PatchFile file)
        {
            return file.Sha256.ToLowerInvariant() + ":" + file.Size.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives an absolute path with exactly one trailing separator: "C:\out" and "C:\out/" both
        /// become "C:\out\".
        /// </summary>
        private static string NormalizeFolder(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Expects an already normalized path: "D:\" equals the normalized form of its own root,
        /// while "D:\patch\" does not.
        /// </summary>
        private static bool IsRoot(string path)
        {
            return string.Equals(NormalizeFolder(Path.GetPathRoot(path)), path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up to the nearest existing ancestor and checks it before creating anything, then
        /// checks the full path again once it exists.
        /// </summary>
        private static void SafeCreateDirectory(string path)
        {
            string anchor = path;
            while (!Directory.Exists(anchor))
            {
                anchor = Path.GetDirectoryName(anchor.TrimEnd(Path.DirectorySeparatorChar));
                if (string.IsNullOrEmpty(anchor)) throw new DirectoryNotFoundException(path);
            }
            ManifestCodec.RejectReparseAncestors(anchor);
            Directory.CreateDirectory(path);
            ManifestCodec.RejectReparseAncestors(path);
        }

        /// <summary>
        /// A missing path passes, so a file created later at that path is not checked here.
        /// </summary>
        private static void RejectLink(string path)
        {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Ссылки не поддерживаются: " + path);
        }

        private static string HashFile(string path, CancellationToken token)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return Hash(input, token);
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters and checks for cancellation after
        /// each 1 MiB block read.
        /// </summary>
        private static string Hash(Stream input, CancellationToken token)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1 << 20]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, read, buffer, 0); }
                // An empty final block completes the hash once all data has been passed to
                // TransformBlock.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
