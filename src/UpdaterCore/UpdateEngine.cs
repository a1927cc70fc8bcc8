/*
 * Brings a client folder in line with a manifest published under an HTTPS base address. Run holds
 * an exclusive lock file in .updater-cache for the whole run, then downloads and validates the
 * manifest. It hashes every listed local file and groups the mismatches by content into
 * verified-cache entries named by hash and size. Missing content is downloaded into a per-run
 * stage folder, unpacked when 7z-encoded, and promoted into the verified cache. Targets are then
 * replaced one at a time. Containment and reparse-point checks are repeated before each filesystem
 * step, and progress flows through a throttled Reporter.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace UpdaterCore {
    public sealed class UpdateEngine {
        /// <summary>
        /// Size of every stream buffer and read chunk used for hashing, copying and downloading:
        /// 131072 bytes.
        /// </summary>
        const int BufferSize = 128 * 1024;
        /// <summary>
        /// The limits come from ManifestCodec so the engine enforces the same caps the codec uses.
        /// </summary>
        const long MaxManifestBytes = ManifestCodec.MaximumManifestBytes;
        const long MaxFileBytes = ManifestCodec.MaximumFileBytes;
        const long MaxTotalBytes = ManifestCodec.MaximumTotalBytes;
        const int MaxFiles = ManifestCodec.MaximumFiles;
        /// <summary>
        /// Total tries per network fetch, counting the first, so a fetch is retried at most twice.
        /// </summary>
        const int Attempts = 3;
        /// <summary>
        /// Used for both the connect/response timeout and the read/write timeout of every request.
        /// </summary>
        const int NetworkTimeoutMs = 30000;

        /// <summary>
        /// Runs the whole update on a thread-pool thread. The token also goes to Task.Run, so a
        /// token that is already cancelled yields a cancelled task without starting. Exceptions
        /// from Run surface through the returned task.
        /// </summary>
        public Task<UpdateResult> RunAsync(Uri baseUri, string project, string clientRoot, bool checkOnly,
            IProgress<UpdateProgress> progress, CancellationToken cancellationToken, string cleanUpdaterPath = null) {
            return Task.Run(() => Run(baseUri, project, clientRoot, checkOnly, progress, cancellationToken, cleanUpdaterPath), cancellationToken);
        }

        /// <summary>
        /// Does the scan and, unless checkOnly, the download and apply. The order is: lock,
        /// clean-install gate, manifest, scan, check-only exit, preflight, space check, download,
        /// preflight again, apply. The lock and the stage folder are released in the finally block
        /// whatever the outcome.
        /// </summary>
        UpdateResult Run(Uri baseUri, string project, string clientRoot, bool checkOnly,
            IProgress<UpdateProgress> progress, CancellationToken token, string cleanUpdaterPath) {
            token.ThrowIfCancellationRequested();
            Uri baseDirectory = ValidateBaseUri(baseUri);
            if (string.IsNullOrWhiteSpace(project)) {
                throw new ArgumentException("Не выбран проект.", "project");
            }
            // CanonicalRoot throws if the folder is missing and rejects a reparse point on the
            // root or any of its ancestors.
            string root = CanonicalRoot(clientRoot);
            string cacheDir = Path.Combine(root, ".updater-cache");
            // The cache path is checked before creation and again after it, because creating it
            // can bring new components into existence that the first check could not inspect.
            EnsureNoReparsePoints(root, cacheDir);
            EnsureDirectory(cacheDir, "Не удалось создать служебную папку .updater-cache. Проверьте права записи в папку клиента.");
            EnsureNoReparsePoints(root, cacheDir);
            string lockPath = Path.Combine(cacheDir, "update.lock");
            EnsureNoReparsePoints(root, lockPath);
            FileStream mutex;
            try {
                // The open handle with FileShare.None is the lock between processes. A second
                // updater on the same client gets a sharing-violation IOException here. The lock
                // file itself is never deleted; only the handle matters, and it is disposed in the
                // finally block.
                mutex = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException error) {
                throw new IOException("Этот клиент уже проверяет другой апдейтер, либо служебный файл .updater-cache/update.lock недоступен. Закройте второй апдейтер и повторите.", error);
            } catch (UnauthorizedAccessException error) {
                throw PermissionError(lockPath, error);
            }

            // Declared outside the try so the finally block knows whether a stage folder was
            // created and must be cleaned up.
            string stage = null;
            string verifiedDirectory = null;
            try {
                var reporter = new Reporter(progress);
                token.ThrowIfCancellationRequested();
                // A clean install is only accepted for project "client" in download mode. Begin
                // runs before the scan, and Complete runs only after the client ends with nothing
                // pending. While a clean install is pending, every other project is refused.
                if (cleanUpdaterPath != null) {
                    if (!string.Equals(project, "client", StringComparison.OrdinalIgnoreCase) || checkOnly) {
                        throw new ArgumentException("Установка чистого клиента доступна только для проекта client в режиме загрузки.", "cleanUpdaterPath");
                    }
                    CleanClientInstall.Begin(root, cleanUpdaterPath);
                } else if (!string.Equals(project, "client", StringComparison.OrdinalIgnoreCase) && CleanClientInstall.IsPending(root)) {
                    throw new InvalidOperationException("Сначала завершите установку чистого клиента: нажмите «ЧИСТЫЙ КЛИЕНТ», затем «Продолжить». После завершения нажмите «Обновить» для установки патча выбранного сервера.");
                }
                // Probes write access to the root before any network work, so a read-only client
                // fails early.
                CheckWritePermission(root, token);
                verifiedDirectory = Path.Combine(cacheDir, "verified");
                EnsureNoReparsePoints(root, verifiedDirectory);
                EnsureDirectory(verifiedDirectory, "Не удалось открыть папку сохранённых файлов апдейтера.");
                EnsureNoReparsePoints(root, verifiedDirectory);
                // Forced so the interface shows the manifest phase immediately rather than after
                // the first throttle window.
                reporter.Send("manifest", "manifest.json", 0, 0, 0, 0, 0, 0, true);
                PatchManifest manifest = GetManifest(new Uri(baseDirectory, "manifest.json"), token);
                // ValidateLimits caps the summed file sizes at MaxTotalBytes, so the checked sum
                // below cannot exceed that cap.
                ManifestCodec.Validate(manifest);
                if (!string.Equals(manifest.Project, project, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("На хостинге опубликован манифест другого проекта: «" + manifest.Project + "». Ожидался «" + project + "». Сообщите администратору.");
                }
                ValidateLimits(manifest);
                long totalBytes = 0;
                foreach (PatchFile file in manifest.Files) {
                    totalBytes = checked(totalBytes + file.Size);
                }

                // The neededBytes counter sums transport sizes, meaning bytes over the network.
                // The retainedNeeded counter sums final sizes of content that will sit in the
                // verified cache. The largestDownload counter tracks the biggest compressed
                // archive, because an archive and its unpacked copy coexist on disk until the
                // archive is deleted.
                List<PendingFile> pending = new List<PendingFile>();
                List<CachedContent> cachedContents = new List<CachedContent>();
                Dictionary<string, CachedContent> cachedByPath = new Dictionary<string, CachedContent>(StringComparer.OrdinalIgnoreCase);
                int checkedFiles = 0;
                int cached = 0;
                int networkFiles = 0;
                long checkedBytes = 0;
                long neededBytes = 0;
                long retainedNeeded = 0;
                long largestDownload = 0;
                // Each entry is hashed where it lies. Mismatches are deduplicated by
                // verified-cache path, so entries with identical hash and size share one
                // CachedContent and one download. For example, two paths with the same content
                // give one download with RemainingUses of 2.
                foreach (PatchFile entry in manifest.Files) {
                    token.ThrowIfCancellationRequested();
                    string target = ResolveClientPath(root, entry.Path);
                    long currentCheckedBytes = 0;
                    // The same callback is reused for hashing the target and then hashing the
                    // cached copy. Both passes count up from zero, so taking the maximum keeps the
                    // per-file bar from jumping backward.
                    Action<long> checkedProgress = delegate(long bytes) {
                        currentCheckedBytes = Math.Max(currentCheckedBytes, bytes);
                        reporter.Send("checking", entry.Path, checkedFiles, manifest.Files.Count, checkedBytes + currentCheckedBytes, totalBytes, currentCheckedBytes, entry.Size, false);
                    };
                    if (!Matches(target, entry, token, checkedProgress)) {
                        if (Directory.Exists(target)) {
                            throw new IOException("Вместо файла «" + entry.Path + "» находится папка. Переименуйте её вручную и повторите проверку.");
                        }
                        string cachedPath = VerifiedPath(root, verifiedDirectory, entry);
                        CachedContent cachedContent;
                        // Only the first entry with a given content reads the cache and adds to
                        // the download totals; later duplicates just add a use.
                        if (!cachedByPath.TryGetValue(cachedPath, out cachedContent)) {
                            cachedContent = new CachedContent() {
                                Entry = entry,
                                Transport = TransportEntry(manifest, entry),
                                Path = cachedPath,
                                Compressed = manifest.Format == 2 && entry.Encoding == "7z",
                                Ready = ReadVerifiedCache(root, cachedPath, entry, token, checkedProgress)
                            };
                            cachedByPath.Add(cachedPath, cachedContent);
                            cachedContents.Add(cachedContent);
                            if (!cachedContent.Ready) {
                                neededBytes = checked(neededBytes + cachedContent.Transport.Size);
                                retainedNeeded = checked(retainedNeeded + entry.Size);
                                if (cachedContent.Compressed) largestDownload = Math.Max(largestDownload, cachedContent.Transport.Size);
                                networkFiles++;
                            }
                        }
                        // Counts the pending targets that will consume this content. The apply
                        // loop uses it to choose between copying the cached file and moving it.
                        cachedContent.RemainingUses++;
                        // Counted per pending target, so CachedFiles can exceed the number of
                        // distinct cached files.
                        if (cachedContent.Ready) {
                            cached++;
                        }
                        pending.Add(new PendingFile() { Entry = entry, Content = cachedContent, Target = target });
                    }
                    // Advances by the full entry size whether the file matched or not, so the byte
                    // total reaches totalBytes at the end of the scan.
                    checkedBytes += entry.Size;
                    checkedFiles++;
                    reporter.Send("checking", entry.Path, checkedFiles, manifest.Files.Count, checkedBytes, totalBytes, entry.Size, entry.Size, checkedFiles == manifest.Files.Count);
                }

                // NeededBytes reports network bytes (transport sizes), not the unpacked sizes
                // written to the client.
                UpdateResult result = new UpdateResult {
                    Manifest = manifest,
                    TotalFiles = manifest.Files.Count,
                    NeededFiles = pending.Count,
                    NeededBytes = neededBytes,
                    DownloadedFiles = 0,
                    CachedFiles = cached,
                    Ready = pending.Count == 0
                };

                // A cleanUpdaterPath reaching this point implies download mode, so the clean
                // install completes only when the scan found nothing to change.
                if (checkOnly || pending.Count == 0) {
                    if (cleanUpdaterPath != null) CleanClientInstall.Complete(root);
                    reporter.Send("complete", "", checkedFiles, manifest.Files.Count, totalBytes, totalBytes, 0, 0, true);
                    return result;
                }

                token.ThrowIfCancellationRequested();
                // Runs before downloading so that locked, read-only or blocked targets fail before
                // any bandwidth is spent.
                PreflightTargets(root, pending, token);
                // Content used by several targets is copied once for each use except the last,
                // which moves the cache file itself. For example, 100 MB used by 3 targets adds
                // 200 MB.
                long retainedApply = 0;
                foreach (CachedContent content in cachedContents) {
                    if (content.RemainingUses > 1) retainedApply = checked(retainedApply + content.Entry.Size * (content.RemainingUses - 1));
                }
                // Reserves space for new cache files plus the larger of two peaks: the biggest
                // archive during unpacking, or the extra apply copies. CheckAvailableSpace adds a
                // further MaxManifestBytes margin.
                CheckAvailableSpace(root, checked(retainedNeeded + Math.Max(largestDownload, retainedApply)));

                // A fresh folder per run, so concurrent leftovers never collide. TryCleanupStage
                // removes it in the finally block.
                stage = Path.Combine(cacheDir, "stage-" + Guid.NewGuid().ToString("N"));
                EnsureNoReparsePoints(root, stage);
                Directory.CreateDirectory(stage);
                long downloadedBytes = 0;
                int downloadedFiles = 0;
                // Iterates distinct contents, not pending targets, so shared content is downloaded
                // once.
                foreach (CachedContent content in cachedContents) {
                    token.ThrowIfCancellationRequested();
                    if (content.Ready) continue;
                    // Stage names come from the download index, for example 00000003.part. A
                    // compressed download lands in 00000003.archive.part and is unpacked into
                    // 00000003.part.
                    string staged = Path.Combine(stage, downloadedFiles.ToString("D8", CultureInfo.InvariantCulture) + ".part");
                    EnsureNoReparsePoints(root, staged);
                    string downloadTarget = content.Compressed
                        ? Path.Combine(stage, downloadedFiles.ToString("D8", CultureInfo.InvariantCulture) + ".archive.part")
                        : staged;
                    EnsureNoReparsePoints(root, downloadTarget);
                    reporter.Send("downloading", content.Entry.Path, downloadedFiles, networkFiles, downloadedBytes, neededBytes, 0, content.Transport.Size, true);
                    // Download retries and verifies the transport object's size and SHA-256 before
                    // returning.
                    Download(baseDirectory, content.Transport, downloadTarget, root, token, delegate(long bytes) {
                        reporter.Send("downloading", content.Entry.Path, downloadedFiles, networkFiles, downloadedBytes + bytes, neededBytes, bytes, content.Transport.Size, false);
                    });
                    downloadedBytes += content.Transport.Size;
                    reporter.Send("downloading", content.Entry.Path, downloadedFiles + 1, networkFiles, downloadedBytes, neededBytes, content.Transport.Size, content.Transport.Size, true);
                    if (content.Compressed) {
                        token.ThrowIfCancellationRequested();
                        EnsureNoReparsePoints(root, downloadTarget);
                        EnsureNoReparsePoints(root, staged);
                        reporter.Send("unpacking", content.Entry.Path, downloadedFiles, networkFiles, downloadedBytes, neededBytes, 0, content.Entry.Size, true);
                        token.ThrowIfCancellationRequested();
                        // Receives the expected unpacked size and SHA-256 of the final file, along
                        // with the token and a progress callback.
                        PatchCompression.Extract(
                            downloadTarget,
                            staged,
                            content.Entry.Size,
                            content.Entry.Sha256,
                            token,
                            delegate(long bytes) {
                                reporter.Send("unpacking", content.Entry.Path, downloadedFiles, networkFiles, downloadedBytes, neededBytes, bytes, content.Entry.Size, false);
                            });
                        EnsureNoReparsePoints(root, downloadTarget);
                        // The archive is removed once unpacked, so only the unpacked file remains
                        // to be promoted.
                        File.Delete(downloadTarget);
                        reporter.Send("unpacking", content.Entry.Path, downloadedFiles + 1, networkFiles, downloadedBytes, neededBytes, content.Entry.Size, content.Entry.Size, true);
                    } else if (manifest.Format == 2 && (content.Transport.Size != content.Entry.Size || !string.Equals(content.Transport.Sha256, content.Entry.Sha256, StringComparison.OrdinalIgnoreCase))) {
                        // For format 2 identity downloads, the transport object must describe
                        // exactly the final file. Otherwise the run stops before anything is
                        // promoted or applied.
                        throw new InvalidDataException("Параметры исходного файла «" + content.Entry.Path + "» не совпадают с загрузкой. Исходные файлы клиента сохранены.");
                    }
                    // Moves the verified stage file into the verified cache, so a later run can
                    // reuse it even if applying fails.
                    PromoteVerified(root, staged, content);
                    content.Ready = true;
                    // Also serves as the stage file index, which keeps every .part name unique
                    // within this stage.
                    downloadedFiles++;
                }

                token.ThrowIfCancellationRequested();
                // Repeated because the downloads can take a long time, and the game or another
                // program may have locked or changed targets meanwhile.
                PreflightTargets(root, pending, token);
                // Replacements are atomic one by one. If the process stops in the middle, sizes and hashes tell us what remains.
                int applied = 0;
                foreach (PendingFile file in pending) {
                    token.ThrowIfCancellationRequested();
                    reporter.Send("applying", file.Entry.Path, applied, pending.Count, applied, pending.Count, 0, 1, true);
                    // While other targets still need this content, a re-hashed copy is written to
                    // the stage. The last use moves the cache file itself. For example, with
                    // RemainingUses of 2, the first target gets apply-00000000.part and the second
                    // consumes the cached .bin.
                    if (file.Content.RemainingUses > 1) {
                        file.Staged = Path.Combine(stage, "apply-" + applied.ToString("D8", CultureInfo.InvariantCulture) + ".part");
                        CopyVerifiedForApply(root, file.Content, file.Staged, token);
                    } else {
                        file.Staged = file.Content.Path;
                    }
                    Apply(root, file, token);
                    // Decremented after each apply so the final consumer of a shared content sees
                    // 1 and takes the move branch.
                    file.Content.RemainingUses--;
                    applied++;
                    reporter.Send("applying", file.Entry.Path, applied, pending.Count, applied, pending.Count, 1, 1, true);
                }
                result.DownloadedFiles = downloadedFiles;
                result.Ready = true;
                if (cleanUpdaterPath != null) CleanClientInstall.Complete(root);
                reporter.Send("complete", "", manifest.Files.Count, manifest.Files.Count, neededBytes, neededBytes, 0, 0, true);
                return result;
            } catch (OperationCanceledException) {
                // Cancellation passes through unchanged; only access errors below are rewrapped.
                throw;
            } catch (UnauthorizedAccessException error) {
                // Access-denied errors not already translated inside the steps are reported
                // against the client root.
                throw PermissionError(root, error);
            } finally {
                // Stage cleanup is best effort and never throws. The lock handle is released last,
                // whether the run succeeded, failed or was cancelled.
                if (stage != null) TryCleanupStage(root, stage);
                mutex.Dispose();
            }
        }

        /// <summary>
        /// Maps a manifest path to an absolute target under the client root. Slashes become the
        /// platform separator and the result is fully resolved. It must then start with the root
        /// plus a separator, so a path normalizing to the root itself, a sibling such as
        /// D:\Client2, or anything above is rejected.
        /// </summary>
        public static string ResolveClientPath(string clientRoot, string relativePath) {
            ManifestCodec.ValidateRelativePath(relativePath);
            string root = CanonicalRoot(clientRoot);
            string target = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Недопустимый путь за пределами папки клиента: " + relativePath);
            }
            // Keep below the common Win32 MAX_PATH limit in legacy installers and tools.
            if (target.Length >= 248) {
                // The length check applies to the fully resolved target, so a deep root can reject
                // paths that are short relative to it.
                throw new IOException("Слишком длинный путь к файлу «" + relativePath + "». Переместите клиент в более короткий путь, например D:\\Games\\Lineage2.");
            }
            // Every existing component between the target and the root is checked, which rejects a
            // junction or link placed inside the client.
            EnsureNoReparsePoints(root, target);
            return target;
        }

        /// <summary>
        /// Returns the full root path without trailing separators, except that a bare drive such as
        /// "D:" gets its separator back. That matters because "D:" alone means the current
        /// directory on that drive. For example, "D:\Games\" becomes "D:\Games" and "D:\" stays
        /// "D:\".
        /// </summary>
        static string CanonicalRoot(string clientRoot) {
            if (string.IsNullOrWhiteSpace(clientRoot)) throw new ArgumentException("Не указана папка клиента.", "clientRoot");
            string root = Path.GetFullPath(clientRoot);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Папка клиента не найдена: " + root);
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (root.Length == 2 && root[1] == ':') root += Path.DirectorySeparatorChar;
            string cursor = root;
            // Walks from the root up to the drive root, so a reparse point anywhere above the
            // client also rejects it.
            while (!string.IsNullOrEmpty(cursor)) {
                RejectReparse(cursor);
                DirectoryInfo parent = Directory.GetParent(cursor);
                if (parent == null) break;
                cursor = parent.FullName;
            }
            return root;
        }

        /// <summary>
        /// Requires the target to be the root itself or lie below root plus a separator. It then
        /// checks each existing component from the target up to the root. Ancestors above the root
        /// are left to CanonicalRoot. For example, for target D:\C\.updater-cache\verified\x.bin it
        /// checks x.bin, verified, .updater-cache and D:\C.
        /// </summary>
        static void EnsureNoReparsePoints(string root, string target) {
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string normalizedTarget = Path.GetFullPath(target);
            if (!string.Equals(normalizedTarget.TrimEnd(Path.DirectorySeparatorChar), normalizedRoot, StringComparison.OrdinalIgnoreCase)
                && !normalizedTarget.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Запись за пределами папки клиента запрещена.");
            }
            string cursor = normalizedTarget;
            while (!string.IsNullOrEmpty(cursor)) {
                RejectReparse(cursor);
                if (string.Equals(cursor.TrimEnd(Path.DirectorySeparatorChar), normalizedRoot, StringComparison.OrdinalIgnoreCase)) break;
                DirectoryInfo parent = Directory.GetParent(cursor);
                if (parent == null) break;
                cursor = parent.FullName;
            }
        }

        /// <summary>
        /// Components that do not exist yet count as having no reparse point, so checks can run
        /// before folders and files are created.
        /// </summary>
        static void RejectReparse(string path) {
            try {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Путь содержит символическую ссылку или точку соединения: " + path + ". Используйте обычную папку клиента.");
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
        }

        /// <summary>
        /// Rejects a manifest with no files or more than MaxFiles, a null or out-of-range entry, or
        /// a duplicate path compared case-insensitively. It also rejects paths whose first segment
        /// is a reserved updater name, and oversized totals. A path may not also be a folder of
        /// another path, and the launch file must be listed.
        /// </summary>
        static void ValidateLimits(PatchManifest manifest) {
            if (manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > MaxFiles) {
                throw new InvalidDataException("Некорректное количество файлов в манифесте.");
            }
            long total = 0;
            long totalDownload = 0;
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile file in manifest.Files) {
                if (file == null || file.Size < 0 || file.Size > MaxFileBytes) throw new InvalidDataException("Манифест содержит файл недопустимого размера.");
                ManifestCodec.ValidateRelativePath(file.Path);
                if (!paths.Add(file.Path)) throw new InvalidDataException("Повторяющийся путь в манифесте: " + file.Path);
                string[] components = file.Path.Split('/');
                if (string.Equals(components[0], ".updater-cache", StringComparison.OrdinalIgnoreCase) || string.Equals(components[0], "Updater.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(components[0], "PatchBuilder.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(components[0], "manifest.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Манифест пытается заменить служебный файл апдейтера: " + file.Path);
                int separator = file.Path.LastIndexOf('/');
                // Records every ancestor folder of the path. For example, "a/b/c.txt" adds "a/b"
                // and then "a".
                while (separator >= 0) {
                    directories.Add(file.Path.Substring(0, separator));
                    separator = file.Path.LastIndexOf('/', separator - 1);
                }
                // Totals are checked after every addition, so the limit trips as soon as it is
                // crossed.
                total = checked(total + file.Size);
                if (total > MaxTotalBytes) throw new InvalidDataException("Манифест превышает допустимый общий размер файлов.");
                // Transport entries are validated here too, so malformed download fields fail
                // before any file is scanned.
                PatchFile transport = TransportEntry(manifest, file);
                ManifestCodec.ValidateRelativePath(transport.Path);
                if (transport.Size < 0 || transport.Size > MaxFileBytes) throw new InvalidDataException("Манифест содержит загрузку недопустимого размера: " + file.Path);
                totalDownload = checked(totalDownload + transport.Size);
                if (totalDownload > MaxTotalBytes) throw new InvalidDataException("Общий размер загрузок в манифесте слишком большой.");
            }
            foreach (string path in paths) {
                // Catches pairs such as "data" and "data/x.bin", where one entry would need to be
                // both a file and a folder.
                if (directories.Contains(path)) throw new InvalidDataException("В манифесте совпадают пути файла и папки: " + path);
            }
            if (string.IsNullOrEmpty(manifest.Launch) || !paths.Contains(manifest.Launch)) throw new InvalidDataException("Файл запуска игры отсутствует в манифесте.");
            ManifestCodec.ValidateRelativePath(manifest.Launch);
        }

        /// <summary>
        /// In format 1 the file is downloaded as it is. In format 2 each entry needs encoding "7z"
        /// or "identity" plus download path, size and hash, and a new PatchFile describing the
        /// download object is returned. Any other format throws.
        /// </summary>
        static PatchFile TransportEntry(PatchManifest manifest, PatchFile entry) {
            if (manifest.Format == 1) return entry;
            if (manifest.Format != 2 || (entry.Encoding != "7z" && entry.Encoding != "identity") || entry.DownloadSize == null || string.IsNullOrEmpty(entry.DownloadPath) || string.IsNullOrEmpty(entry.DownloadSha256)) {
                throw new InvalidDataException("Некорректные параметры загрузки файла: " + entry.Path);
            }
            return new PatchFile { Path = entry.DownloadPath, Size = entry.DownloadSize.Value, Sha256 = entry.DownloadSha256 };
        }

        /// <summary>
        /// The name is the lowercased hash, a dash, the size and ".bin". Identical content listed
        /// under different paths therefore shares one cache file, and hash letter case never splits
        /// it.
        /// </summary>
        static string VerifiedPath(string root, string verifiedDirectory, PatchFile entry) {
            string fileName = entry.Sha256.ToLowerInvariant() + "-" + entry.Size.ToString(CultureInfo.InvariantCulture) + ".bin";
            string path = Path.Combine(verifiedDirectory, fileName);
            if (path.Length >= 260) throw new IOException("Слишком длинный путь к папке клиента для сохранения загрузок. Переместите клиент в более короткий путь, например D:\\Games\\Lineage2.");
            EnsureNoReparsePoints(root, path);
            return path;
        }

        /// <summary>
        /// Returns true only when a cache file exists and matches the entry. A cached file with the
        /// wrong content is deleted so the download can recreate it.
        /// </summary>
        static bool ReadVerifiedCache(string root, string path, PatchFile entry, CancellationToken token, Action<long> progress) {
            EnsureNoReparsePoints(root, path);
            if (Directory.Exists(path)) throw new IOException("Вместо сохранённого файла апдейтера находится папка: " + path);
            if (!File.Exists(path)) return false;
            if (Matches(path, entry, token, progress)) return true;
            token.ThrowIfCancellationRequested();
            EnsureNoReparsePoints(root, path);
            File.Delete(path);
            return false;
        }

        /// <summary>
        /// Consumes the staged file. An existing cache file at the destination is replaced;
        /// otherwise the file is moved into place.
        /// </summary>
        static void PromoteVerified(string root, string original, CachedContent content) {
            EnsureNoReparsePoints(root, original);
            EnsureNoReparsePoints(root, content.Path);
            if (File.Exists(content.Path)) {
                File.Replace(original, content.Path, null, false);
            } else {
                File.Move(original, content.Path);
            }
        }

        /// <summary>
        /// Writes a copy of the cache file for one apply while re-hashing it. CreateNew refuses an
        /// existing output. Length is checked up front and on every read, so a file that grows is
        /// caught before extra bytes are written. The data is flushed to disk before returning.
        /// </summary>
        static void CopyVerifiedForApply(string root, CachedContent content, string output, CancellationToken token) {
            EnsureNoReparsePoints(root, content.Path);
            EnsureNoReparsePoints(root, output);
            using (FileStream input = new FileStream(content.Path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (FileStream target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create()) {
                if (input.Length != content.Entry.Size) {
                    throw new InvalidDataException("Сохранённый файл изменился: " + content.Entry.Path);
                }
                byte[] buffer = new byte[BufferSize];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                    token.ThrowIfCancellationRequested();
                    if (read > content.Entry.Size - copied) {
                        throw new InvalidDataException("Сохранённый файл изменился: " + content.Entry.Path);
                    }
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    target.Write(buffer, 0, read);
                    copied += read;
                }
                token.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (copied != content.Entry.Size || !string.Equals(ToHex(sha.Hash), content.Entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Сохранённый файл повреждён: " + content.Entry.Path + ". Повторите проверку, чтобы скачать его заново.");
                }
                target.Flush(true);
            }
        }

        /// <summary>
        /// Returns false for a missing file or a size mismatch without hashing. Otherwise it hashes
        /// in BufferSize chunks, reports the running offset, and compares the lowercase hex digest
        /// case-insensitively. Read and access errors are rethrown with user-facing messages.
        /// </summary>
        static bool Matches(string target, PatchFile entry, CancellationToken token, Action<long> progress) {
            if (!File.Exists(target)) return false;
            try {
                using (FileStream input = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
                using (SHA256 sha = SHA256.Create()) {
                    if (input.Length != entry.Size) return false;
                    byte[] buffer = new byte[BufferSize];
                    long offset = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                        token.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, buffer, 0);
                        offset += read;
                        progress(offset);
                    }
                    token.ThrowIfCancellationRequested();
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return offset == entry.Size && string.Equals(ToHex(sha.Hash), entry.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            } catch (IOException error) {
                throw new IOException("Не удалось прочитать «" + entry.Path + "». Закройте игру и программы, использующие файлы клиента, затем повторите.", error);
            } catch (UnauthorizedAccessException error) {
                throw PermissionError(entry.Path, error);
            }
        }

        /// <summary>
        /// Retries transient web errors and IOExceptions up to Attempts in total.
        /// InvalidDataException, thrown for an oversized manifest or an unexpected status, is not
        /// an IOException and is not retried.
        /// </summary>
        static PatchManifest GetManifest(Uri uri, CancellationToken token) {
            for (int attempt = 0; ; attempt++) {
                token.ThrowIfCancellationRequested();
                try {
                    return WithResponse(uri, token, delegate(HttpWebResponse response) {
                        // The header check catches a declared oversize early. An unknown length
                        // (-1) passes, so the streaming cap below still applies.
                        if (response.ContentLength > MaxManifestBytes) throw new InvalidDataException("Файл manifest.json на хостинге слишком большой.");
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream output = new MemoryStream()) {
                            byte[] buffer = new byte[BufferSize];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) != 0) {
                                token.ThrowIfCancellationRequested();
                                if (output.Length + read > MaxManifestBytes) throw new InvalidDataException("Файл manifest.json на хостинге слишком большой.");
                                output.Write(buffer, 0, read);
                            }
                            token.ThrowIfCancellationRequested();
                            // The whole manifest is buffered in memory and then rewound so the
                            // codec parses it from the start.
                            output.Position = 0;
                            return ManifestCodec.Read(output);
                        }
                    });
                } catch (WebException error) {
                    token.ThrowIfCancellationRequested();
                    if (attempt + 1 < Attempts && IsTransient(error)) {
                        WaitBeforeRetry(attempt, token);
                        continue;
                    }
                    throw NetworkError("manifest.json", error);
                } catch (IOException) {
                    token.ThrowIfCancellationRequested();
                    if (attempt + 1 < Attempts) {
                        WaitBeforeRetry(attempt, token);
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Fetches one object into the staged path and verifies its size and SHA-256. Up to
        /// Attempts tries are made for transient web errors, data mismatches and IO errors.
        /// Access-denied errors fail at once.
        /// </summary>
        static void Download(Uri source, PatchFile entry, string staged, string root, CancellationToken token, Action<long> progress) {
            Uri uri = FileUri(source, entry.Path);
            for (int attempt = 0; ; attempt++) {
                token.ThrowIfCancellationRequested();
                EnsureNoReparsePoints(root, staged);
                try {
                    // Resets the caller's byte counter at the start of each attempt, since
                    // FileMode.Create below truncates any partial earlier try.
                    progress(0);
                    WithResponse(uri, token, delegate(HttpWebResponse response) {
                    // A declared Content-Length must equal the expected size. An unknown length
                    // (-1) is allowed and checked by the read loop instead.
                    if (response.ContentLength >= 0 && response.ContentLength != entry.Size) {
                        throw new InvalidDataException("Размер «" + entry.Path + "» на хостинге не совпадает с manifest.json. Администратору нужно заново опубликовать патч и манифест.");
                    }
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
                    using (SHA256 sha = SHA256.Create()) {
                        long downloaded = 0;
                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                            token.ThrowIfCancellationRequested();
                            // Stops before writing any byte past the expected size, so an
                            // oversized response never grows the staged file beyond it.
                            if (read > entry.Size - downloaded) {
                                throw new InvalidDataException("Хостинг прислал слишком большой файл «" + entry.Path + "». Исходный файл клиента сохранён.");
                            }
                            sha.TransformBlock(buffer, 0, read, buffer, 0);
                            output.Write(buffer, 0, read);
                            downloaded += read;
                            progress(downloaded);
                        }
                        token.ThrowIfCancellationRequested();
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        if (downloaded != entry.Size || !string.Equals(ToHex(sha.Hash), entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                            throw new InvalidDataException("Проверка SHA-256 не пройдена для «" + entry.Path + "». Исходный файл клиента сохранён. Повторите позже; администратору нужно проверить патч на хостинге.");
                        }
                        output.Flush(true);
                    }
                    return true;
                    });
                    return;
                } catch (WebException error) {
                    token.ThrowIfCancellationRequested();
                    if (attempt + 1 < Attempts && IsTransient(error)) {
                        WaitBeforeRetry(attempt, token);
                        continue;
                    }
                    throw NetworkError(entry.Path, error);
                } catch (InvalidDataException) {
                    token.ThrowIfCancellationRequested();
                    if (attempt + 1 < Attempts) {
                        WaitBeforeRetry(attempt, token);
                        continue;
                    }
                    throw;
                } catch (IOException error) {
                    token.ThrowIfCancellationRequested();
                    if (attempt + 1 < Attempts) {
                        WaitBeforeRetry(attempt, token);
                        continue;
                    }
                    throw new IOException("Не удалось загрузить или сохранить «" + entry.Path + "». Проверьте соединение, свободное место и права записи. Исходные файлы клиента сохранены.", error);
                } catch (UnauthorizedAccessException error) {
                    throw PermissionError(entry.Path, error);
                }
            }
        }

        /// <summary>
        /// Issues GET requests itself and follows up to five redirects, six requests in all. Each
        /// hop is re-validated and a downgrade from HTTPS to HTTP is refused. The consume callback
        /// runs while the response is open, so it must read everything it needs before returning.
        /// </summary>
        static T WithResponse<T>(Uri initial, CancellationToken token, Func<HttpWebResponse, T> consume) {
            Uri current = initial;
            for (int redirects = 0; redirects <= 5; redirects++) {
                token.ThrowIfCancellationRequested();
                ValidateTransport(current);
                // This changes a process-wide setting: anything other than SystemDefault is
                // replaced with TLS 1.2 before each request.
                if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault) {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.Method = "GET";
                request.AllowAutoRedirect = false;
                request.Timeout = NetworkTimeoutMs;
                request.ReadWriteTimeout = NetworkTimeoutMs;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
                request.Headers[HttpRequestHeader.Pragma] = "no-cache";
                // HTTP compression changes delivered byte ranges. Artifacts use their own codec and must arrive raw.
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                request.AutomaticDecompression = DecompressionMethods.None;
                request.UserAgent = "CalsaRix-Updater/1.1.0";
                request.KeepAlive = true;
                // The registration lives only for this request, so cancelling during a blocked
                // read aborts the transfer and the read throws.
                using (token.Register(delegate {
                    // WebRequest.Abort is obsolete on .NET 5+, but .NET Framework 4.8 can abort an in-flight transfer.
                    request.Abort();
                })) {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    int status = (int)response.StatusCode;
                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                        string location = response.Headers[HttpResponseHeader.Location];
                        Uri next;
                        // A relative Location header is resolved against the current address.
                        if (string.IsNullOrWhiteSpace(location) || !Uri.TryCreate(current, location, out next)) throw new InvalidDataException("Хостинг вернул некорректное перенаправление.");
                        ValidateTransport(next);
                        if (current.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Хостинг перенаправляет HTTPS-запрос на незащищённый HTTP. Обратитесь к администратору.");
                        current = next;
                        continue;
                    }
                    if (status != 200) throw new InvalidDataException("Хостинг вернул неожиданный HTTP-код " + status + ". Повторите позже.");
                    return consume(response);
                }
                }
            }
            throw new InvalidDataException("Слишком много перенаправлений на хостинге. Обратитесь к администратору.");
        }

        /// <summary>
        /// Accepts only an absolute address with an allowed transport and no query or fragment. It
        /// appends a trailing slash so relative file paths resolve inside it.
        /// </summary>
        static Uri ValidateBaseUri(Uri baseUri) {
            if (baseUri == null || !baseUri.IsAbsoluteUri) throw new ArgumentException("Не указан абсолютный адрес папки патча.", "baseUri");
            ValidateTransport(baseUri);
            if (!string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new ArgumentException("Адрес папки патча не должен содержать параметры или фрагмент.", "baseUri");
            return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
        }

        static void ValidateTransport(Uri uri) {
            if (uri == null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("Некорректный адрес хостинга патча.");
            if (uri.Scheme == Uri.UriSchemeHttps) return;
            if (uri.Scheme == Uri.UriSchemeHttp && IPAddress.TryParse(uri.Host.Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address)) return;
            throw new InvalidDataException("Патч разрешено загружать только по HTTPS.");
        }

        /// <summary>
        /// Escapes each segment separately and keeps the slashes. For example, "data/my file#1.bin"
        /// becomes "data/my%20file%231.bin".
        /// </summary>
        static Uri FileUri(Uri source, string relativePath) {
            string[] segments = relativePath.Split('/');
            for (int index = 0; index < segments.Length; index++) segments[index] = Uri.EscapeDataString(segments[index]);
            return new Uri(source, string.Join("/", segments));
        }

        /// <summary>
        /// For each pending target, it re-resolves the path and rejects a folder at the target. An
        /// existing file must not be read-only and must open exclusively for read/write. Walking up
        /// to the nearest existing folder rejects a file blocking a needed folder. Write access is
        /// probed once per distinct existing folder.
        /// </summary>
        static void PreflightTargets(string root, List<PendingFile> files, CancellationToken token) {
            HashSet<string> checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PendingFile file in files) {
                token.ThrowIfCancellationRequested();
                ResolveClientPath(root, file.Entry.Path);
                if (Directory.Exists(file.Target)) throw new IOException("Вместо файла «" + file.Entry.Path + "» находится папка.");
                if (File.Exists(file.Target)) {
                    if ((File.GetAttributes(file.Target) & FileAttributes.ReadOnly) != 0) throw new IOException("Файл «" + file.Entry.Path + "» доступен только для чтения. Снимите этот атрибут в свойствах файла и повторите.");
                    try {
                        using (new FileStream(file.Target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    } catch (IOException error) {
                        throw new IOException("Файл «" + file.Entry.Path + "» занят. Закройте игру и другие программы, использующие клиент, затем повторите.", error);
                    } catch (UnauthorizedAccessException error) {
                        throw PermissionError(file.Entry.Path, error);
                    }
                }
                string parent = Path.GetDirectoryName(file.Target);
                while (!Directory.Exists(parent)) {
                    if (File.Exists(parent)) throw new IOException("Файл мешает создать папку клиента: " + parent);
                    parent = Path.GetDirectoryName(parent);
                    if (string.IsNullOrEmpty(parent)) throw new IOException("Не найдена родительская папка клиента.");
                }
                if (checkedDirectories.Add(parent)) CheckWritePermission(parent, token);
            }
        }

        /// <summary>
        /// The path is resolved again before and after CreateDirectory, so folders created here are
        /// checked for reparse points too.
        /// </summary>
        static void Apply(string root, PendingFile file, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            ResolveClientPath(root, file.Entry.Path);
            EnsureNoReparsePoints(root, file.Staged);
            string parent = Path.GetDirectoryName(file.Target);
            EnsureNoReparsePoints(root, parent);
            Directory.CreateDirectory(parent);
            ResolveClientPath(root, file.Entry.Path);
            try {
                if (File.Exists(file.Target)) {
                    // Atomic on NTFS. A process crash can leave either old, new, or already-promoted file.
                    File.Replace(file.Staged, file.Target, null, false);
                } else {
                    // With no existing target, the staged file is moved into place.
                    File.Move(file.Staged, file.Target);
                }
            } catch (UnauthorizedAccessException error) {
                throw PermissionError(file.Entry.Path, error);
            } catch (IOException error) {
                throw new IOException("Не удалось заменить «" + file.Entry.Path + "». Закройте игру и проверьте права записи. Для атомарной замены используйте диск NTFS. Уже обновлённые файлы будут проверены при повторном запуске.", error);
            }
        }

        /// <summary>
        /// Creates a uniquely named probe with DeleteOnClose, writes and flushes one byte, and lets
        /// the probe vanish when it is closed.
        /// </summary>
        static void CheckWritePermission(string directory, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            string probe = Path.Combine(directory, ".updater-write-" + Guid.NewGuid().ToString("N"));
            try {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
            } catch (IOException error) {
                throw new IOException("Нет возможности записать файлы в «" + directory + "». Проверьте свободное место и права доступа.", error);
            } catch (UnauthorizedAccessException error) {
                throw PermissionError(directory, error);
            }
        }

        /// <summary>
        /// Skipped for UNC roots, paths without a root, and drives that are not ready. The message
        /// formats gigabytes with two decimals, so 1610612736 required bytes show as "1.50".
        /// </summary>
        static void CheckAvailableSpace(string root, long neededBytes) {
            string drive = Path.GetPathRoot(root);
            if (string.IsNullOrEmpty(drive) || drive.StartsWith("\\\\", StringComparison.Ordinal)) return;
            DriveInfo info = new DriveInfo(drive);
            long required = neededBytes + MaxManifestBytes;
            if (info.IsReady && info.AvailableFreeSpace < required) {
                throw new IOException("Недостаточно места для безопасной загрузки патча. Нужно не менее " + (required / 1024.0 / 1024.0 / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " ГБ свободного места на диске клиента.");
            }
        }

        /// <summary>
        /// Keeps the exception type but puts the caller's message in front, so permission failures
        /// are still recognized as such upstream.
        /// </summary>
        static void EnsureDirectory(string path, string message) {
            try { Directory.CreateDirectory(path); }
            catch (IOException error) { throw new IOException(message, error); }
            catch (UnauthorizedAccessException error) { throw new UnauthorizedAccessException(message, error); }
        }

        /// <summary>
        /// Acts only on a folder directly inside the root's .updater-cache whose name starts with
        /// "stage-". It deletes top-level .part files, then removes the folder non-recursively. All
        /// IO and access errors are swallowed, so cleanup never hides the run's own outcome.
        /// </summary>
        static void TryCleanupStage(string root, string stage) {
            try {
                EnsureNoReparsePoints(root, stage);
                string cache = Path.Combine(root, ".updater-cache");
                if (!string.Equals(Path.GetDirectoryName(stage), cache, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(stage).StartsWith("stage-", StringComparison.Ordinal)) return;
                if (!Directory.Exists(stage)) return;
                foreach (string file in Directory.GetFiles(stage, "*.part", SearchOption.TopDirectoryOnly)) {
                    EnsureNoReparsePoints(root, file);
                    File.Delete(file);
                }
                Directory.Delete(stage, false);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        static IOException PermissionError(string path, Exception inner) {
            return new IOException("Нет доступа к «" + path + "». Закройте игру и проверьте права записи. Если клиент расположен в защищённой папке Windows, перенесите его в обычную папку, например D:\\Games\\Lineage2.", inner);
        }

        /// <summary>
        /// Chooses advice from the HTTP status first (404, with a separate message for the
        /// manifest, then 401 and 403), then from TLS trust and channel failures, and otherwise a
        /// generic message. It closes any error response and wraps the original exception.
        /// </summary>
        static IOException NetworkError(string path, WebException error) {
            HttpWebResponse response = error.Response as HttpWebResponse;
            int status = response == null ? 0 : (int)response.StatusCode;
            string advice;
            if (status == 404 && path == "manifest.json") {
                advice = "На хостинге ещё нет manifest.json. Администратору нужно создать его через PatchBuilder.exe и загрузить в папку выбранного проекта вместе с патчем.";
            } else if (status == 404) {
                advice = "Файл «" + path + "» отсутствует на хостинге. Администратору нужно загрузить весь патч, сохранив имена и вложенные папки.";
            } else if (status == 401 || status == 403) {
                advice = "Хостинг запретил скачивание «" + path + "» (HTTP " + status + "). Администратору нужно открыть доступ к файлам патча.";
            } else if (error.Status == WebExceptionStatus.TrustFailure) {
                advice = "Windows не доверяет сертификату HTTPS хостинга. Администратору нужно проверить сертификат сервера; если используется проверка HTTPS в антивирусе или прокси, проверьте её настройки. Код: TrustFailure (0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) + ").";
            } else if (error.Status == WebExceptionStatus.SecureChannelFailure) {
                advice = "Не удалось согласовать защищённое соединение TLS с хостингом. Если ошибка повторяется в новой версии апдейтера, отправьте администратору код: SecureChannelFailure (0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) + ").";
            } else {
                advice = "Не удалось скачать «" + path + "»" + (status == 0 ? "" : " (HTTP " + status + ")") + ". Проверьте интернет-соединение и повторите позже. Исходные файлы клиента сохранены.";
            }
            if (response != null) response.Close();
            return new IOException(advice, error);
        }

        /// <summary>
        /// With a response, only 408, 429, 500, 502, 503 and 504 count as transient. Those
        /// responses are closed here because the caller retries; others stay open for NetworkError
        /// to read and close. Without a response, connection-level failure statuses count.
        /// </summary>
        static bool IsTransient(WebException error) {
            HttpWebResponse response = error.Response as HttpWebResponse;
            if (response != null) {
                int status = (int)response.StatusCode;
                bool transient = status == 408 || status == 429 || status == 500 || status == 502 || status == 503 || status == 504;
                if (transient) response.Close();
                return transient;
            }
            return error.Status == WebExceptionStatus.Timeout
                || error.Status == WebExceptionStatus.ConnectFailure
                || error.Status == WebExceptionStatus.ConnectionClosed
                || error.Status == WebExceptionStatus.ReceiveFailure
                || error.Status == WebExceptionStatus.SendFailure
                || error.Status == WebExceptionStatus.KeepAliveFailure
                || error.Status == WebExceptionStatus.NameResolutionFailure
                || error.Status == WebExceptionStatus.ProxyNameResolutionFailure;
        }

        static void WaitBeforeRetry(int attempt, CancellationToken token) {
            // Waits 400 ms before the second try and 800 ms before the third, returning early and
            // throwing if cancelled.
            if (token.WaitHandle.WaitOne(400 * (attempt + 1))) token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Produces lowercase hex without separators. For example, bytes AB 01 become "ab01".
        /// </summary>
        static string ToHex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// One per manifest entry that did not match. Staged is set during apply, to either a stage
        /// copy or the cache file itself.
        /// </summary>
        sealed class PendingFile {
            internal PatchFile Entry;
            internal CachedContent Content;
            internal string Target;
            internal string Staged;
        }

        /// <summary>
        /// One per distinct content (hash and size). Ready means the verified cache holds it, and
        /// RemainingUses counts the targets still to be applied from it.
        /// </summary>
        sealed class CachedContent {
            internal PatchFile Entry;
            internal PatchFile Transport;
            internal bool Compressed;
            internal string Path;
            internal bool Ready;
            internal int RemainingUses;
        }

        /// <summary>
        /// Forwards progress to the caller, dropping unforced events that arrive within 80 ms of
        /// the last one. With no target, every call is a no-op.
        /// </summary>
        sealed class Reporter {
            readonly IProgress<UpdateProgress> target;
            readonly Stopwatch timer = Stopwatch.StartNew();
            /// <summary>
            /// Starting at -1000 lets the first unforced event through immediately.
            /// </summary>
            long previous = -1000;
            internal Reporter(IProgress<UpdateProgress> target) { this.target = target; }
            internal void Send(string phase, string path, int filesDone, int totalFiles, long bytesDone, long bytesTotal, long fileBytesDone, long fileBytesTotal, bool force) {
                if (target == null || (!force && timer.ElapsedMilliseconds - previous < 80)) return;
                previous = timer.ElapsedMilliseconds;
                // The overall fraction uses bytes when a byte total exists, otherwise files,
                // clamped to 0..1. For example, 50 of 200 bytes gives 0.25. The "complete" phase
                // always reports 1.
                double total = bytesTotal > 0 ? Math.Min(1, Math.Max(0, (double)bytesDone / bytesTotal)) : totalFiles > 0 ? Math.Min(1, (double)filesDone / totalFiles) : 0;
                double file = fileBytesTotal > 0 ? Math.Min(1, Math.Max(0, (double)fileBytesDone / fileBytesTotal)) : 0;
                if (phase == "complete") total = 1;
                target.Report(new UpdateProgress {
                    Phase = phase, Path = path, FilesDone = filesDone, TotalFiles = totalFiles,
                    BytesDone = bytesDone, BytesTotal = bytesTotal, FileBytesDone = fileBytesDone, FileBytesTotal = fileBytesTotal,
                    TotalFraction = total, FileFraction = file
                });
            }
        }
    }
}
