/*
 * Runs an embedded 7zr tool as a child process to pack one file into a 7z archive, or to unpack an
 * archive into a new file that must match an expected size and SHA-256. The tool is copied once
 * per process into a fresh GUID-named folder under LocalApplicationData, hashed through a stream
 * that stays open as toolLock, and removed on process exit. Compress and Extract both go through
 * Start, which calls EnsureTool. Both tie cancellation to killing the child, collect stderr for
 * error messages and delete their partial output on failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdaterCore
{
    /// <summary>
    /// Упаковывает отдельные файлы патча встроенным 7-Zip (LZMA2 ultra) и распаковывает
    /// именно столько байт, сколько указал manifest.json. Модуль сжатия не уходит в Temp:
    /// он запускается из уникальной папки LocalAppData.
    /// </summary>
    public static class PatchCompression
    {
        /// <summary>
        /// Lowercase hex SHA-256 that the extracted tool must match; it pins the stand-in
        /// stubs/7zr/7zr.exe that the project files embed.
        /// </summary>
        private const string ToolSha256 = "ba6b28709009965fdd6d24eb0f8e9c7710a75f311c06e2d7d58f57a31dc1867f";
        /// <summary>
        /// ToolGate serializes EnsureTool and CleanupTool over the three fields below; a non-null
        /// toolLock means the copied tool passed its hash check and can be reused.
        /// </summary>
        private static readonly object ToolGate = new object();
        private static string toolPath;
        private static string toolDirectory;
        private static FileStream toolLock;

        public static void Compress(string sourcePath, string archivePath, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            sourcePath = Path.GetFullPath(sourcePath);
            archivePath = Path.GetFullPath(archivePath);
            // Checked before the try block, so an archive that already existed is reported but
            // never deleted by the cleanup below.
            if (File.Exists(archivePath)) { throw new IOException("Временный архив уже существует: " + archivePath); }
            // The -- ends switch parsing, so a quoted path starting with a dash is still read as a
            // path; -bso0 and -bsp0 silence normal and progress output.
            string args = "a -t7z -mx=9 -m0=LZMA2:d=32m -mmt=2 -ms=off " +
                "-mtm=off -mta=off -mtc=off -bd -bso0 -bsp0 -y " + Quote(archivePath) + " -- " + Quote(sourcePath);
            bool success = false;
            try
            {
                using (Process process = Start(args))
                using (token.Register(delegate { Stop(process); }))
                {
                    StringBuilder errors = CaptureErrors(process);
                    // Standard output is redirected, so it is drained and discarded asynchronously
                    // to keep the pipe from filling while the tool runs.
                    process.OutputDataReceived += delegate { };
                    process.BeginOutputReadLine();
                    Wait(process, token);
                    if (process.ExitCode != 0) { throw Failure("Не удалось сжать файл", errors, process.ExitCode); }
                }
                // A cancellation that races with a clean exit still counts as failure, so the
                // finally block deletes the archive.
                token.ThrowIfCancellationRequested();
                if (!File.Exists(archivePath)) { throw new InvalidDataException("Архиватор не создал файл."); }
                success = true;
            }
            finally
            {
                if (!success) { TryDelete(archivePath); }
            }
        }

        public static void Extract(string archivePath, string outputPath, long expectedSize,
            string expectedSha256, CancellationToken token, Action<long> onBytes)
        {
            // The size must lie in [0, ManifestCodec.MaximumFileBytes] and the hash text must be
            // 64 characters; its hex content is only compared at the end.
            if (expectedSize < 0 || expectedSize > ManifestCodec.MaximumFileBytes) { throw new InvalidDataException("Недопустимый размер распакованного файла."); }
            if (String.IsNullOrEmpty(expectedSha256) || expectedSha256.Length != 64) { throw new InvalidDataException("Не указан SHA-256 распакованного файла."); }
            token.ThrowIfCancellationRequested();
            archivePath = Path.GetFullPath(archivePath);
            outputPath = Path.GetFullPath(outputPath);
            if (String.Equals(archivePath, outputPath, StringComparison.OrdinalIgnoreCase)) { throw new IOException("Архив и результат распаковки должны быть разными файлами."); }
            bool streamOpened = false, success = false;
            try
            {
                // CreateNew throws if the output already exists, before streamOpened is set, so an
                // existing file is never deleted by the finally block.
                using (FileStream target = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    streamOpened = true;
                    using (SHA256 actual = SHA256.Create())
                    using (Process process = Start("x -t7z -so -bd -bsp0 -y -p- -- " + Quote(archivePath)))
                    using (token.Register(delegate { Stop(process); }))
                    {
                        StringBuilder errors = CaptureErrors(process);
                        byte[] buffer = new byte[1024 * 1024];
                        long total = 0;
                        Stopwatch clock = Stopwatch.StartNew();
                        // Starting at -100 lets the first chunk report at once; later reports come
                        // at most every 100 ms, plus one final report after verification.
                        long lastReport = -100;
                        try
                        {
                            int count;
                            while ((count = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                token.ThrowIfCancellationRequested();
                                // A chunk is rejected before writing if it would pass the expected
                                // size: with expectedSize 10 and total 8, a 4-byte chunk throws
                                // since 4 > 2.
                                if (count > expectedSize - total) { throw new InvalidDataException("Распакованный файл превышает размер из manifest.json."); }
                                target.Write(buffer, 0, count);
                                actual.TransformBlock(buffer, 0, count, buffer, 0);
                                total += count;
                                if (onBytes != null && clock.ElapsedMilliseconds - lastReport >= 100)
                                {
                                    lastReport = clock.ElapsedMilliseconds;
                                    onBytes(total);
                                }
                            }
                            // The end of the stream is not enough; the exit code must be 0 before
                            // the hash is finalized.
                            Wait(process, token);
                            if (process.ExitCode != 0) { throw Failure("Не удалось распаковать файл", errors, process.ExitCode); }
                            actual.TransformFinalBlock(new byte[0], 0, 0);
                            string checksum = BitConverter.ToString(actual.Hash).Replace("-", "").ToLowerInvariant();
                            // The count check catches output that is too short, which the loop
                            // cannot detect; the hash comparison ignores case.
                            if (total != expectedSize || !String.Equals(checksum, expectedSha256, StringComparison.OrdinalIgnoreCase))
                            { throw new InvalidDataException("Размер или SHA-256 распакованного файла не совпадает с manifest.json."); }
                            target.Flush(true);
                            if (onBytes != null) { onBytes(total); }
                        }
                        catch
                        {
                            // On any error the child is killed, and if cancellation was requested
                            // an OperationCanceledException replaces the original error, which may
                            // only be the read failing after the kill.
                            Stop(process);
                            token.ThrowIfCancellationRequested();
                            throw;
                        }
                    }
                }
                success = true;
            }
            finally
            {
                if (streamOpened && !success) { TryDelete(outputPath); }
            }
        }

        private static Process Start(string arguments)
        {
            Process process = new Process { StartInfo = new ProcessStartInfo
            {
                FileName = EnsureTool(), Arguments = arguments, UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = true
            } };
            try
            {
                if (!process.Start()) { throw new IOException("Не удалось запустить модуль сжатия."); }
                // Redirected standard input is closed at once, so the tool gets an empty input
                // instead of an open pipe.
                process.StandardInput.Close();
                return process;
            }
            catch { process.Dispose(); throw; }
        }

        private static StringBuilder CaptureErrors(Process process)
        {
            StringBuilder errors = new StringBuilder();
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) { return; }
                // Handlers run on another thread, hence the lock; text is capped near 8192
                // characters, so with 8000 stored a 500-character line adds only its first 192.
                lock (errors) { if (errors.Length < 8192) { errors.AppendLine(e.Data.Substring(0, Math.Min(e.Data.Length, 8192 - errors.Length))); } }
            };
            process.BeginErrorReadLine();
            return errors;
        }

        private static void Wait(Process process, CancellationToken token)
        {
            while (!process.WaitForExit(100)) { token.ThrowIfCancellationRequested(); }
            // The parameterless WaitForExit also waits for the asynchronous readers to finish, so
            // Failure sees all stderr text.
            process.WaitForExit();
            token.ThrowIfCancellationRequested();
        }

        private static Exception Failure(string message, StringBuilder errors, int code)
        {
            string detail; lock (errors) { detail = errors.ToString().Trim(); }
            return new InvalidDataException(message + " (7z, код " + code + ")." + (detail.Length == 0 ? "" : " " + detail));
        }

        private static void Stop(Process process)
        {
            // Errors from a process that already exited or cannot be killed are ignored, then the
            // wait is limited to five seconds.
            try { if (!process.HasExited) { process.Kill(); } }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            try { process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
        }

        private static string EnsureTool()
        {
            lock (ToolGate)
            {
                // The cached path is reused while the verified copy is held open; after
                // CleanupTool the next call extracts into a new GUID folder.
                if (toolLock != null) { return toolPath; }
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalsaRixUpdater", "compression");
                // Links are checked before the folders are created and again once the unique
                // folder exists, so the tool is not written through a reparse point.
                ManifestCodec.RejectReparseAncestors(root); Directory.CreateDirectory(root);
                toolDirectory = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(toolDirectory); ManifestCodec.RejectReparseAncestors(toolDirectory);
                toolPath = Path.Combine(toolDirectory, "7zr.exe");
                try
                {
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Assets.7zr.exe"))
                    {
                        if (resource == null) { throw new InvalidDataException("В программе отсутствует встроенный модуль сжатия 7zr."); }
                        using (FileStream output = new FileStream(toolPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { resource.CopyTo(output); }
                    }
                    // The hash is read through the same stream that stays open; FileShare.Read
                    // lets the tool be opened for running but keeps writers and deleters out while
                    // toolLock is held.
                    toolLock = new FileStream(toolPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    string actual;
                    using (SHA256 sha = SHA256.Create()) { actual = BitConverter.ToString(sha.ComputeHash(toolLock)).Replace("-", "").ToLowerInvariant(); }
                    if (actual != ToolSha256) { throw new InvalidDataException("Повреждён встроенный модуль сжатия 7zr."); }
                    AppDomain.CurrentDomain.ProcessExit += delegate { CleanupTool(); };
                    return toolPath;
                }
                catch { CleanupTool(); throw; }
            }
        }

        private static void CleanupTool()
        {
            lock (ToolGate)
            {
                if (toolLock != null) { toolLock.Dispose(); toolLock = null; }
                TryDelete(toolPath);
                // Directory.Delete with false removes the folder only when it is empty, and
                // failures are ignored.
                try { if (toolDirectory != null && Directory.Exists(toolDirectory)) { Directory.Delete(toolDirectory, false); } }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) { File.Delete(path); } }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Quotes one argument by the usual Windows command-line rules: backslashes before a quote
        /// are doubled plus one, trailing ones are doubled before the closing quote, and others
        /// stay as they are. C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char current in value)
            {
                if (current == '\\') { backslashes++; }
                else if (current == '"') { builder.Append('\\', backslashes * 2 + 1); builder.Append('"'); backslashes = 0; }
                else { builder.Append('\\', backslashes); backslashes = 0; builder.Append(current); }
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
